/*
 * Defines the leaf node of the expression tree, which turns one query token into a typed value,
 * plus enums and delegate types used across the program. DataNode.Evaluate first advances the
 * progress tracker held by the DomainTable. It then classifies query[0] once: a quoted token
 * becomes a comma-decimal number, a date or a string, and an unquoted one becomes a number or an
 * in-scope variable. GetInfoText turns that value back into text, and DrawBody paints the text
 * inside a rounded rectangle.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PRIVARA
{
    public class DataNode : ExpNode
    { 
        override public NodeType GetNodeType(){ return NodeType.DATA_TYPE;}
        /// <summary>
        /// When true, every Evaluate call advances the shared progress ticker, even after the node
        /// has already been evaluated.
        /// </summary>
        public bool counter = false;
        /// <summary>
        /// Evaluate reads only the first token of input. pos and len locate the node's text for
        /// error reporting, and an empty list is reported as E_QUERY_MALFORMED before it is stored.
        /// </summary>
        public DataNode(List<KeyValuePair<string, int>> input, ExpTree tree, int pos, int len) 
             { 
                 text_position = pos; text_length = len;
                 if(input.Count == 0) ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED);
                 query = input;
                 node_type = DataType.UNDEF;
                 this.tree = tree;
                 evaluated = false;
             }
        public string[] Vdata = null;
        /// <summary>
        /// Set at the end of Evaluate so later calls skip classification; the progress steps before
        /// the check still run on every call.
        /// </summary>
        public bool evaluated; 
        public override void Evaluate(DomainTable dtable, bool nested, int nestlevel) //проставленне вычислимый данных
        {
            // While the tracker is not Ready, only the node it reports as most right counts all
            // rows and sets the ticker.
            if (!dtable.progress.Ready && dtable.progress.IsMostRight(this))
            {
                dtable.progress.CountAllRows();
                dtable.progress.SetTicker();
            }

            if (counter)
            {
                dtable.progress.Tick();
                // The bar is redrawn only when Percent is a multiple of 10.
                if (dtable.progress.Percent % 10 == 0)
                    dtable.progress.RefreshProgressBar();
            }

            DetectTreeEvalSuspend();
            if (evaluated) return;
            // A token that both starts and ends with a quote is a literal, and the loop copies
            // every character between the quotes, so '12,5' gives Sdata 12,5.
            if(query[0].Key[0] == '\'' && query[0].Key[query[0].Key.Length - 1] == '\'')
              { Sdata = "";
                for(int i = 0; i < query[0].Key.Length; i++)
                    if(i > 0 && i < query[0].Key.Length - 1) Sdata += query[0].Key[i].ToString();
                // Matches only digits with a comma as decimal separator and an optional sign, such
                // as -7,0. A quoted 3.5 does not match, so it goes to the date test and then
                // becomes a STRING.
                Regex re = new Regex (@"^[+-]{0,1}[0-9]+,[0-9]+$");
                if (re.IsMatch(Sdata)) // данное в кавычках - число с запятой
                {
                    try
                    {
                        // The comma is swapped for a dot and parsed with the invariant culture, so
                        // 12,5 becomes 12.5 whatever the machine's culture is.
                        double tmp = double.Parse(Sdata.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                        node_type = DataType.NUMBER;
                        Ndata = tmp;
                    }
                    catch(OverflowException) { ApplicationErrors.error(ApplicationErrors.ErrorName.E_NUMBER_OVERFLOW, query[0].Value, query[0].Key.Length); }
                    catch(FormatException) //number has formatting problems
                        { node_type = DataType.STRING; } 
                }
                else // иначе – дата или строка
                try
                {
                    DateTime tmp = DateTime.ParseExact(Sdata, ExpTree.string_date_format, null);
                    node_type = DataType.DATE;
                    // The 64 bits of the tick count are reinterpreted as a double rather than
                    // converted, so reversing the same BitConverter calls restores the exact
                    // ticks. Sdata keeps the original text.
                    Ndata = BitConverter.ToDouble(BitConverter.GetBytes(tmp.Ticks), 0);
                }
                catch (FormatException) { node_type = DataType.STRING; }
              }
               else // если не строка
                try
                {
                    // Unquoted numbers are parsed with NumberStyles.Number in the current culture,
                    // unlike the quoted comma form above.
                    Ndata = double.Parse(query[0].Key, System.Globalization.NumberStyles.Number); // прямо вещь в себе!
                    node_type = DataType.NUMBER;
                }
                catch(OverflowException) { ApplicationErrors.error(ApplicationErrors.ErrorName.E_NUMBER_OVERFLOW, query[0].Value, query[0].Key.Length); }
                catch(FormatException) //может строка-идентификатор?
                {
                    // A token that is neither a number nor a quoted literal but matches the
                    // identifier pattern is a variable, and it must be in scope for this node in
                    // the tree.
                    if(Parser.IsIdentifier(query[0].Key)) 
                    {
                         node_type = DataType.VARIABLE;
                         Sdata = query[0].Key;
                         if(!dtable.TreeCheckScope(Sdata, this)) 
                             ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_VAR_BAD_SCOPE, query[0].Key, query[0].Value, query[0].Key.Length);
                    }
                    else 
                     ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_NOTVARSTRNO, query[0].Key, query[0].Value, query[0].Key.Length);
                }
          evaluated = true;
        }
        public override string GetInfoText() //выдача данных для отображения в кружке
        { 
            switch(node_type)
            {
                case DataType.BOOL: // быть этого не может, но на всякий случай
                    if(!Bdata) return "FALSE"; else return "TRUE"; 
                case DataType.NUMBER: // перевод числа в строку
                    return Ndata.ToString();
                case DataType.DATE: 
                case DataType.STRING:
                case DataType.VARIABLE:
                case DataType.MVARIABLE:
                    return Sdata; // данные для терминала всегда хранятся в Sdata
                // UNDEF, the state before Evaluate runs, shows as empty text.
                default: 
                    return "";
            }
        }

        /// <summary>
        /// The else belongs to the inner if. So when a breakpoint is set, the inactive icon is
        /// drawn whenever the breakpoint is not active or there is no active icon. Both icons sit
        /// 10 pixels in from the bottom-right corner.
        /// </summary>
        public override void DrawBody(Graphics g, AppOptions gprops, bool selected) //отрисовка кружка
        {
            // The radius is a quarter of the smaller side. With Width 80 and Height 40 it is 10,
            // and GetBRect then gives a text box at X+2, Y+5 of size 75 by 30; LineLimit shows
            // only whole lines in it.
            RoundedRectangle rr = new RoundedRectangle(Width, Height);
            //отрисовка прямоугольника
            if (selected) rr.Fill(g, X, Y, (SolidBrush)gprops.brushes["DNode back selected"]);
            else rr.Fill(g, X, Y, (SolidBrush)gprops.brushes["DNode back"]);
            // отрисовка точки останова
            if (breakpoint) if (break_active && gprops.ActiveBreak != null) g.DrawImageUnscaled(gprops.ActiveBreak, X + Width - 10, Y + Height - 10);
            else if (gprops.InactiveBreak != null) g.DrawImageUnscaled(gprops.InactiveBreak, X + Width - 10, Y + Height - 10);
            //отрисовка текста
            g.DrawString(GetInfoText(), (Font)gprops.pens["Data node info font"], (SolidBrush)gprops.brushes["Black"], rr.GetBRect(X, Y), new StringFormat(StringFormatFlags.LineLimit));

        }
        /// <summary>
        /// onlybody is ignored; the node always draws its body using its own selection state.
        /// </summary>
        public override void Draw(Graphics g, AppOptions gprops, bool onlybody) 
        {
            DrawBody(g, gprops, this.selected);
        }
    }

    /// <summary>
    /// UNDEF marks a node that has not been evaluated yet; DataNode.Evaluate assigns NUMBER, DATE,
    /// STRING or VARIABLE.
    /// </summary>
    public enum DataType
    { 
        NUMBER, DATE, BOOL, STRING, UNDEF, VARIABLE, MVARIABLE
    }
    
    public delegate void StringIntIntDelegate(string text, int i, int j);
    public delegate void NoParsDelegate();
    public delegate bool BoolNoParsDelegate();
    public delegate void StringDelegate(string text);
    public delegate void IntDelegate(int i);
    public delegate int IntNoParsDelegate();
    public delegate void AssignRowDelegate(DataRow row);
    public delegate void AssignTblDelegate(DataTable table);
    public delegate void ExpNodeDelegate(ExpNode node);

    /// <summary>
    /// Тип оператора (сепаратора), обозначающего логическую функцию в выражении.
    /// </summary>
    public enum OperationType 
    {
        /// <summary>
        /// Parser.OperTypeToStr and Parser.OperTypeToChar map each member to its text name and to
        /// its special character code.
        /// </summary>
        PROJECTION, // .
        EQ, NE, GT, GE, LT, LE, 
        AND, OR, NOT, LOGIMP, LOGEQ, 
        EXISTS, FOREACH, PREDICATE,
        PLUS, MINUS, MULTI, DIV
    };

}
