/*
 * Loads a job plan from XML into PlanItems keyed by job name, checks it, and gives each item a
 * grid position for display. FromXML reads in two passes: first jobs and their optional fallbacks,
 * then successor links, so a successor may be declared after the job that names it. It then
 * rejects cycles and recomputes positions unless the stored x and y already meet the layout rules.
 * X is the dependency level found by ComputeX, and ComputeY orders rows within each column by
 * simulated annealing using GetEnergy and Swaper.
 */
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;

namespace PRIVARA.Config;

internal class PlanConfiguration : AbstractConfiguration
{
    // Every job must have one specific name. No job can occur twice in a plan.
    // Every job has a X|Y-coordinate to arrange it
    private readonly IndexedList<string, PlanItem> planItemList;

    private const string DocumentTypeDefinition =
        "<!DOCTYPE Plan [\r\n" +
        "            <!ELEMENT Plan (Job*)>\r\n" +
        "            <!ATTLIST Plan name CDATA #REQUIRED>\r\n" +
        "\r\n" +
        "            <!ELEMENT Job (Fallback?, Successor*)>\r\n" +
        "            <!ATTLIST Job name CDATA #REQUIRED>\r\n" +
        "            <!-- The values x and y will be computed on saving the configuration to arrange the plan -->\r\n" +
        "            <!-- Die Werte x und y werden beim Speichern des Plans berechnet und dienen der Darstellung des Plans -->\r\n" +
        "            <!ATTLIST Job x CDATA #IMPLIED>\r\n" +
        "            <!ATTLIST Job y CDATA #IMPLIED>\r\n" +
        "\r\n" +
        "            <!ELEMENT Fallback (Successor*)>\r\n" +
        "            <!ATTLIST Fallback name CDATA #REQUIRED>\r\n" +
        "\r\n" +
        "            <!ELEMENT Successor EMPTY>\r\n" +
        "            <!ATTLIST Successor name CDATA #REQUIRED>\r\n" +
        "        ]>";

    public override string DTD => DocumentTypeDefinition;
    public override DocumentTypeEnum DocType => DocumentTypeEnum.Plan;
    public override string Name { get; set; }
    public override bool HasWizard => true;
    public override bool UseWizardOnStartup => true;
    public PlanConfiguration()
    {
        planItemList = new IndexedList<string, PlanItem>();
    }

    public override void Clear()
    {
        planItemList.Clear();
    }

    public override ConfigWizardWindow GetWizardWindow(ConfigTabPage configTabPage)
    {
        return new PlanConfigurationWizard(configTabPage, this);
    }

    public IEnumerable<PlanItem> GetPlanItems()
    {
        return planItemList.Values;
    }
    public PlanItem GetPlanItem(string jobName)
    {
        return planItemList.GetValueFor(jobName);
    }
    /// <summary>
    /// Sorts by column X, then row Y, and returns the items keyed by name in that order. After
    /// FromXML every successor has a larger X than its job, so each job comes before its
    /// successors. Example: A(0,0), B(1,0), C(0,1) come out as A, C, B.
    /// </summary>
    public IndexedList<string, PlanItem> GetPlanItemsByDependency()
    {
        List<PlanItem> list = new List<PlanItem>(planItemList.Values);
        list.Sort((PlanItem a, PlanItem b) =>
        {
            return a.X == b.X
                ? a.Y.CompareTo(b.Y)
                : a.X.CompareTo(b.X);
        });
        IndexedList<string, PlanItem> dependencyOrderItemList = new IndexedList<string, PlanItem>(list.Count);
        foreach (PlanItem planItem in list)
        {
            dependencyOrderItemList.Add(planItem.JobName, planItem);
        }
        return dependencyOrderItemList;
    }

    /// <summary>
    /// Throws ArgumentException for a wrong root element, a duplicate name (fallbacks included), an
    /// unknown successor, a fallback named as a job's successor, or a cycle. A non-numeric x or y
    /// fails in int.Parse.
    /// </summary>
    public override void FromXML(XmlElement element)
    {
        planItemList.Clear();
        if (element.Name != nameof(DocumentTypeEnum.Plan))
        {
            throw new ArgumentException($"{nameof(DocumentTypeEnum.Plan)} expected to parse the plan XML");
        }
        Name = element.Attributes["name"].Value;
        // Read all jobs in the plan and their fallbacks
        foreach (XmlElement jobElement in element.GetElementsByTagName(nameof(PRIVARA.Jobs.JobManager.TagNames.Job)))
        {
            PlanItem item = new PlanItem(jobElement.GetAttribute("name"));
            if (jobElement.HasAttribute("x"))
            {
                item.X = int.Parse(jobElement.Attributes["x"].Value);
            }
            if (jobElement.HasAttribute("y"))
            {
                item.Y = int.Parse(jobElement.Attributes["y"].Value);
            }
            // Job names are unique
            if (!planItemList.Add(item.JobName, item))
            {
                throw new ArgumentException(string.Format(Properties.PRIVARARes.PlanErrorDuplicateJob, item.JobName));
            }
            // The fallback starts in its job's column, one row below, which is the position
            // IsValidXY requires.
            if (jobElement.SelectSingleNode("Fallback") is XmlElement fallbackElement)
            {
                PlanItem fallback = new PlanItem(fallbackElement.GetAttribute("name"))
                {
                    FallbackOf = item, // WE NEED TO MARK THE ITEM AS A FALLBACK OF ANOTHER ITEM
                    X = item.X,
                    Y = item.Y + 1
                };
                item.Fallback = fallback;
                // Fallback names are unique as well
                if (!planItemList.Add(fallback.JobName, fallback))
                {
                    throw new ArgumentException(string.Format(Properties.PRIVARARes.PlanErrorDuplicateJob, fallback.JobName));
                }
            }
        }
        // Read all successors of the jobs
        foreach (XmlElement jobElement in element.GetElementsByTagName(nameof(PRIVARA.Jobs.JobManager.TagNames.Job)))
        {
            PlanItem planItem = planItemList.GetValueFor(jobElement.GetAttribute("name"));
            // add all successors
            foreach (XmlElement successorElement in jobElement.GetElementsByTagName(nameof(PRIVARA.Jobs.JobManager.TagNames.Successor)))
            {
                // to the job
                if (successorElement.ParentNode == jobElement)
                {
                    string successorName = successorElement.GetAttribute("name");
                    PlanItem successorPlanItem = planItemList.GetValueFor(successorName);
                    if (successorPlanItem == null)
                    {
                        throw new ArgumentException(string.Format(Properties.PRIVARARes.PlanErrorUnknownSuccessor, successorName));
                    }
                    if (successorPlanItem.FallbackOf != null)
                    {
                        throw new ArgumentException(string.Format(Properties.PRIVARARes.PlanErrorFallbackAsSuccessor, successorPlanItem.JobName));
                    }
                    planItem.SuccessorList.Add(successorPlanItem);
                }
            }
            // add to the fallback
            if (jobElement.SelectSingleNode("Fallback") is XmlElement fallbackElement)
            {
                PlanItem fallback = planItemList.GetValueFor(fallbackElement.GetAttribute("name"));
                // A fallback's successors are only checked for existence.
                foreach (XmlElement successorElement in fallbackElement.GetElementsByTagName(nameof(PRIVARA.Jobs.JobManager.TagNames.Successor)))
                {
                    string successorName = successorElement.GetAttribute("name");
                    PlanItem successorPlanItem = planItemList.GetValueFor(successorName);
                    if (successorPlanItem == null)
                    {
                        throw new ArgumentException(string.Format(Properties.PRIVARARes.PlanErrorUnknownSuccessor, successorName));
                    }
                    fallback.SuccessorList.Add(successorPlanItem);
                }
            }
        }
        // Cycles are rejected before layout, since jobs on a cycle cannot be given a level.
        CheckForCirclesDependencies();
        if (!IsValidXY())
        {
            ComputeXY();
        }
    }

    public override void ToXML(XMLBuilder xmlBuilder)
    {
        xmlBuilder.WriteStartTag(DocType.ToString(), "name", Name);
        foreach (PlanItem itm in planItemList.Values)
        {
            itm.ToXML(xmlBuilder);
        }
        xmlBuilder.WriteCloseTag();
    }

    /// <summary>
    /// Returns null when no configuration of that name exists. Parse errors from FromXML reach the
    /// caller.
    /// </summary>
    internal static PlanConfiguration GetCurrentPlan(string name)
    {
        ConfigurationInfo configurationInfo = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Plan, name);
        if (configurationInfo == null)
        {
            return null;
        }
        PlanConfiguration planConfiguration = new PlanConfiguration();
        planConfiguration.FromXML(configurationInfo.XML);
        return planConfiguration;
    }
    /// <summary>
    /// Plans that fail to parse are skipped silently and plans with no items are left out. If the
    /// list itself cannot be read, the error is reported and the plans gathered so far are
    /// returned.
    /// </summary>
    internal static List<PlanConfiguration> GetAvailablePlans()
    {
        List<PlanConfiguration> list = new List<PlanConfiguration>();
        try
        {
            List<ConfigurationInfo> configurations = ConfigurationInfo.GetAvailableConfigurations(DocumentTypeEnum.Plan);
            foreach (ConfigurationInfo item in configurations)
            {
                try
                {
                    PlanConfiguration planConfiguration = new PlanConfiguration();
                    planConfiguration.FromXML(item.XML);
                    if (planConfiguration.planItemList.Count > 0)
                    {
                        // It is possible to delete all jobs of a plan in System Settings!
                        // We must not present an empty plan
                        list.Add(planConfiguration);
                    }
                }
                catch (Exception)
                {
                    // Ignore the item
                }
            }
        }
        catch (Exception ex)
        {
            PRIVARAApplication.Message(ex);
        }
        return list;
    }

    /// <summary>
    /// Depth-first walk collecting every name reachable through fallbacks and successors.
    /// HashSet.Add returns false for a name already seen, which stops the recursion, so the walk
    /// ends even on a cyclic graph.
    /// </summary>
    private static void GetAllSucessors(PlanItem item, HashSet<string> succSet)
    {
        if (item.Fallback != null && succSet.Add(item.Fallback.JobName))
        {
            GetAllSucessors(item.Fallback, succSet);
        }
        foreach (PlanItem succ in item.SuccessorList)
        {
            if (succSet.Add(succ.JobName))
            {
                GetAllSucessors(succ, succSet);
            }
        }
    }

    /// <summary>
    /// An item that can reach its own name lies on a cycle. Example: with A -&gt; B and B -&gt; A,
    /// the walk from A adds B, then from B adds A, so the plan is rejected.
    /// </summary>
    private void CheckForCirclesDependencies()
    {
        foreach (PlanItem item in planItemList.Values)
        {
            HashSet<string> succSet = new HashSet<string>();
            GetAllSucessors(item, succSet);
            if (succSet.Contains(item.JobName))
            {
                throw new ArgumentException(Properties.PRIVARARes.PlanErrorCircular);
            }
        }
    }

    /// <summary>
    /// Keeps the stored layout only if every coordinate is non-negative, no two items share a cell,
    /// each fallback sits directly below its job, and each successor lies in a column right of its
    /// predecessor. Any violation causes the whole layout to be recomputed.
    /// </summary>
    private bool IsValidXY()
    {
        HashSet<Tuple<int, int>> cellSet = new HashSet<Tuple<int, int>>(planItemList.Count);
        foreach (PlanItem item in planItemList.Values)
        {
            if (item.X < 0 || item.Y < 0)
            {
                return false;
            }
            if (!cellSet.Add(new Tuple<int, int>(item.X, item.Y)))
            {
                // Item already at this coordinate
                return false;
            }
            if (item.Fallback != null)
            {
                if ((item.Fallback.X != item.X || item.Fallback.Y != item.Y + 1))
                {
                    return false;
                }
            }
            foreach (PlanItem successor in item.SuccessorList)
            {
                if (successor.X <= item.X)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// X must come first, because ComputeY uses X as the column index.
    /// </summary>
    private void ComputeXY()
    {
        int itemsCount = planItemList.Count;
        if (itemsCount == 0)
        {
            return;
        }
        if (itemsCount == 1)
        {
            planItemList[0].X = 0;
            planItemList[0].Y = 0;
            return;
        }
        ComputeX();
        ComputeY();
    }

    private void ComputeX()
    {
        // Keyed by jobs only. Each set holds the jobs that name this item as a successor, directly
        // or through their fallback, and so must sit in an earlier column. Resetting X to -1 marks
        // an item as not yet placed.
        Dictionary<string, HashSet<string>> dependantsDictionary = new Dictionary<string, HashSet<string>>();
        foreach (PlanItem pi in planItemList.Values)
        {
            pi.X = -1;
            if (pi.FallbackOf == null)
            {
                dependantsDictionary.Add(pi.JobName, new HashSet<string>());
            }
        }
        // Find out all dependents of a planItem
        foreach (PlanItem pi in planItemList.Values)
        {
            if (pi.FallbackOf == null)
            {
                // Add the item name to all its dependents
                foreach (PlanItem succ in pi.SuccessorList)
                {
                    dependantsDictionary[succ.JobName].Add(pi.JobName);
                }
                // Add the item name to all its fallbacks' dependents
                if (pi.Fallback != null)
                {
                    // A fallback's successor is recorded against the fallback's job, which shares
                    // the fallback's column, so the successor lands right of both.
                    foreach (PlanItem succ in pi.Fallback.SuccessorList)
                    {
                        dependantsDictionary[succ.JobName].Add(pi.JobName);
                    }
                }
            }
        }
        // Now collect them level by level
        HashSet<string> done = new HashSet<string>();
        HashSet<string> next = new HashSet<string>();
        int xCoordinate = 0;
        // Each round places every unplaced job whose predecessors are all done, together with its
        // fallback. Items join done only after the round, so a job and its successor never share a
        // level. Example: A -> B, A -> C, B -> C gives A at 0, B at 1 and C at 2. A round that
        // places nothing means the remaining items wait on each other.
        while (done.Count < planItemList.Count)
        {
            foreach (PlanItem pi in planItemList.Values)
            {
                if (pi.X == -1 && pi.FallbackOf == null && done.IsSupersetOf(dependantsDictionary[pi.JobName]))
                {
                    next.Add(pi.JobName);
                    pi.X = xCoordinate;
                    if (pi.Fallback != null)
                    {
                        pi.Fallback.X = xCoordinate;
                        next.Add(pi.Fallback.JobName);
                    }
                }
            }
            if (next.Count == 0)
            {
                throw new ArgumentException(Properties.PRIVARARes.PlanErrorCircular);
            }
            done.UnionWith(next);
            next.Clear();
            ++xCoordinate;
        }
    }

    private void ComputeY()
    {
        // Y-Coordinates are tought as columns

        // First we just fill the columns by adding the next item connected to the current item
        int columnCount = 0;
        // The column count is the largest X plus one.
        foreach (PlanItem pi in planItemList.Values)
        {
            if (pi.X > columnCount)
            {
                columnCount = pi.X;
            }
        }
        ++columnCount; // set the column count

        // columnIdx first counts the items per column. maxRowCount is the largest count plus one
        // spare row, which gives Swaper room to move pairs. Example: columns holding 3 and 1 items
        // get 4 rows each.
        int[] columnIdx = new int[columnCount];
        foreach (PlanItem pi in planItemList.Values)
        {
            columnIdx[pi.X]++;
        }
        int maxRowCount = 0;
        foreach (int cnt in columnIdx)
        {
            if (cnt > maxRowCount)
            {
                maxRowCount = cnt;
            }
        }
        ++maxRowCount;

        PlanItem[][] columns = new PlanItem[columnCount][];

        // Initialize column index array to 0
        Array.Clear(columnIdx, 0, columnIdx.Length);
        for (int c = 0; c < columnCount; ++c)
        {
            columns[c] = new PlanItem[maxRowCount];
        }
        // Fills rows in list order. Each job takes the next free row in its column and its
        // fallback the row right after, so every fallback starts at its job's Y + 1.
        foreach (PlanItem pi in planItemList.Values)
        {
            if (pi.FallbackOf == null)
            {
                // we only handle successors here
                pi.Y = columnIdx[pi.X]++;
                columns[pi.X][pi.Y] = pi;
                if (pi.Fallback != null)
                {
                    // followed by the fallbacks
                    pi.Fallback.Y = columnIdx[pi.X]++;
                    columns[pi.Fallback.X][pi.Fallback.Y] = pi.Fallback;
                }
            }
        }

        // Column permutations to save space

        // Initial energy computation 
        int[] energy = new int[columnCount];
        int totalEnergy = 0;
        for (int c = 0; c < columnCount; ++c)
        {
            energy[c] = GetEnergy(columns[c]);
            totalEnergy += energy[c];
        }

        // Simulated annealing
        double maxTemperature = Math.Max(columnCount * maxRowCount, totalEnergy);
        Random random = new Random(4711); // use fixed seed to get the sama coordinates for the same set of jobs
        Swaper swaper = new Swaper(maxRowCount);

        // Runs up to one million trials, 1000 per temperature step. Each trial rearranges a random
        // column and keeps the change if energy did not rise; otherwise it keeps it with
        // probability exp(-delta / T). Example: delta 10 at T 100 is kept with probability about
        // 0.905. Both loops stop once the total energy reaches 0.
        for (int k = 0; k < 1000; k++)
        {
            for (int l = 0; l < 1000; l++)
            {
                // choose a random column
                int colIdx = random.Next(columnCount);
                Span<PlanItem> columnSpan = new Span<PlanItem>(columns[colIdx]);
                // change the column
                swaper.Swap(columnSpan, random); // this updates the positions in one column
                int newEnergy = GetEnergy(columnSpan);
                int deltaEnergy = newEnergy - energy[colIdx];
                if (deltaEnergy > 0)
                {
                    // worse item position, accepted with a probability
                    double swapProbability = Math.Exp(-deltaEnergy / maxTemperature);
                    if (random.NextDouble() <= swapProbability)
                    {
                        totalEnergy += deltaEnergy;
                        energy[colIdx] = newEnergy;
                    }
                    else
                    {
                        // restore the old situation
                        swaper.UndoSwap(columnSpan); // we need to also restore the indexes
                    }
                }
                else
                {
                    // better situaiton achieved
                    totalEnergy += deltaEnergy;
                    energy[colIdx] = newEnergy;
                }
                if (totalEnergy == 0)
                {
                    break;
                }
            }
            if (totalEnergy == 0)
            {
                break;
            }
            maxTemperature *= 0.975; // simulated annealing cool down
        }
    }

    /// <summary>
    /// Scores one column. It adds the vertical distance from each item's row to each successor's Y,
    /// plus one point for each pair of neighbouring occupied rows whose names are out of ascending
    /// order. The distance sum is multiplied by the column length and the order count is at most
    /// length - 1, so any shorter edge outweighs all ordering. Example: length 4, distances 2 and
    /// one misordered pair give 9.
    /// </summary>
    private static int GetEnergy(Span<PlanItem> currentColumn)
    {
        int energy = 0;
        int belowZero = 0;
        int prevItemIndex = -1;
        for (int itemIndex = 0; itemIndex < currentColumn.Length; itemIndex++)
        {
            if (currentColumn[itemIndex] != null)
            {
                PlanItem item = currentColumn[itemIndex];
                foreach (PlanItem succ in item.SuccessorList)
                {
                    energy += Math.Abs(succ.Y - itemIndex);
                }
                if (prevItemIndex != -1 && (currentColumn[prevItemIndex].JobName.CompareTo(currentColumn[itemIndex].JobName) > 0))
                {
                    ++belowZero;
                }
                prevItemIndex = itemIndex;
            }
        }
        return energy * currentColumn.Length + belowZero; // weight up the energy to support correcting the Y order rather than shortening all paths
    }

    // Changing the order of jobs is tricky because very often rows are empty or fallbacks cannot be swapped.
    private readonly ref struct Swaper
    {
        private readonly int N;
        private readonly Span<PlanItem> restoreSpan; // pre-allocate restoration of the column

        internal Swaper(int YCount)
        {
            N = YCount;
            restoreSpan = new Span<PlanItem>(new PlanItem[N]);
        }
        /// <summary>
        /// Picks two rows, moving a row that holds a fallback up to its job so the pair moves as
        /// one. It repicks until the rows differ and at least one is occupied. After ordering so
        /// that a &lt; b, one of four moves applies, and each moved item's Y is rewritten.
        /// </summary>
        internal void Swap(Span<PlanItem> currentColumn, Random random)
        {
            int a = 0;
            int b = 0;
            currentColumn.CopyTo(restoreSpan); // safe the situation before swapping
            do
            {
                a = random.Next(N);
                b = random.Next(N);
                if (currentColumn[a] == null && currentColumn[b] == null)
                {
                    continue;
                }
                if (currentColumn[a]?.FallbackOf != null)
                {
                    --a;
                }
                if (currentColumn[b]?.FallbackOf != null)
                {
                    --b;
                }
            } while (a == b || (currentColumn[a] == null && currentColumn[b] == null));
            if (a > b)
            {
                (a, b) = (b, a);
            }
            // Neither row starts a job-and-fallback pair, so the two rows are exchanged.
            if (currentColumn[a] == null || currentColumn[a].Fallback == null)
            {
                if (currentColumn[b] == null || currentColumn[b].Fallback == null)
                {
                    currentColumn[a] = restoreSpan[b];
                    currentColumn[b] = restoreSpan[a];
                    if (currentColumn[a] != null)
                    {
                        currentColumn[a].Y = a;
                    }
                    if (currentColumn[b] != null)
                    {
                        currentColumn[b].Y = b;
                    }
                    return;
                }
            }
            // Both rows start pairs, so the jobs are exchanged and then the fallbacks one row
            // below them.
            if (currentColumn[a] != null && currentColumn[a].Fallback != null && currentColumn[b] != null && currentColumn[b].Fallback != null)
            {
                currentColumn[a] = restoreSpan[b];
                currentColumn[b] = restoreSpan[a];
                currentColumn[a].Y = a;
                currentColumn[b].Y = b;
                ++a;
                ++b;
                currentColumn[a] = restoreSpan[b];
                currentColumn[b] = restoreSpan[a];
                currentColumn[a].Y = a;
                currentColumn[b].Y = b;
                return;
            }
            // Only the upper row starts a pair. The lower item moves to the top, the rows in
            // between shift up, and the pair ends at b - 1 and b. Example: P, F, Q, S with a = 0
            // and b = 3 become S, Q, P, F.
            if (currentColumn[a]?.Fallback != null)
            {
                currentColumn[a] = restoreSpan[b];
                for (int k = a + 1; k < b - 1; ++k)
                {
                    currentColumn[k] = restoreSpan[k + 1];
                }
                currentColumn[b - 1] = restoreSpan[a];
                currentColumn[b] = restoreSpan[a + 1];
                for (int x = a; x <= b; x++)
                {
                    if (currentColumn[x] != null)
                    {
                        currentColumn[x].Y = x;
                    }
                }
                return;
            }
            else
            {
                // Only the lower row starts a pair. The pair moves to a and a + 1, the rows in
                // between shift down, and the upper item ends at b + 1. Example: S, Q, P, F with a
                // = 0 and b = 2 become P, F, Q, S.
                currentColumn[a] = restoreSpan[b];
                currentColumn[a + 1] = restoreSpan[b + 1];
                for (int l = a + 1; l < b; ++l)
                {
                    currentColumn[l + 1] = restoreSpan[l];
                }
                currentColumn[b + 1] = restoreSpan[a];
                for (int x = a; x <= b + 1; x++)
                {
                    if (currentColumn[x] != null)
                    {
                        currentColumn[x].Y = x;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the snapshot back and renumbers Y for every occupied row, because Swap already
        /// changed the moved items' Y.
        /// </summary>
        internal void UndoSwap(Span<PlanItem> currentColumn)
        {
            restoreSpan.CopyTo(currentColumn);
            for (int x = 0; x < N; x++)
            {
                if (currentColumn[x] != null)
                {
                    currentColumn[x].Y = x;
                }
            }
        }
    }

}
