/*
 * Holds a DTD-style content model for one document type and checks XMLTreeNode elements against
 * it. Elements are registered with Add(DTDElement), and their attributes with Add(name, attribute)
 * afterwards. PerformCheck checks one node's attributes and, only if they pass, its child
 * elements. DTDElement matches child names against a tree of sequence, choice, repetition and leaf
 * nodes by backtracking, and its leaves report each consumed child back to the owning element.
 * Results go into the node's HasError and ToolTipText, and HasChildError flags are refreshed up
 * the ancestor chain.
 */
using PRIVARA.Config;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
	internal class DTDInfo
	{
		#region Member

		/// <summary>
		/// Attribute declarations per element name. Add(DTDElement) creates an entry for every
		/// element it adds, and the entry stays empty until attributes are added for that element.
		/// </summary>
		private readonly Dictionary<string, IndexedList<string, DTDAttribute>> attributesDict;
		/// <summary>
		/// Element definitions by name. Its keys match those of attributesDict because the same Add
		/// call fills both.
		/// </summary>
		private readonly Dictionary<string, DTDElement> elementDict;

		#endregion Member

		#region Properties

		public DocumentTypeEnum DocType { get; }

		#endregion Properties

		#region Constructor

		public DTDInfo(DocumentTypeEnum docType)
		{
			DocType = docType;
			attributesDict = [];
			elementDict = [];
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// The duplicate test runs before either dictionary is changed, so a rejected element
		/// leaves both untouched.
		/// </summary>
		public void Add(DTDElement element)
		{
			if (elementDict.ContainsKey(element.Name))
				throw new ArgumentException("Duplicate Element in DTD Info" + element.Name);
			
			elementDict.Add(element.Name, element);
			attributesDict.Add(element.Name, []);
		}

		/// <summary>
		/// The element must already be added. An unknown element name throws, and so does an
		/// attribute whose name the element's list rejects.
		/// </summary>
		public void Add(string elementName, DTDAttribute attribute)
		{
			if (attributesDict.TryGetValue(elementName, out IndexedList<string, DTDAttribute>? list))
			{
				if (!list.Add(attribute.Name, attribute))
					throw new ArgumentException("Duplicate attribute name " + attribute.Name);
			}
			else
				throw new ArgumentException("Invalid Element name " + elementName);
		}

		internal IndexedList<string, DTDAttribute> GetAttributeList(string elementName)
		{
			// Unknown elements yield IndexedList.Empty instead of null, so callers can enumerate
			// the result without a check.
			return attributesDict.TryGetValue(elementName, out IndexedList<string, DTDAttribute>? list) ? list : IndexedList<string, DTDAttribute>.Empty;
		}

		/// <summary>
		/// Gives false for empty names or an unknown parent. Otherwise the parent's model decides
		/// whether the child name occurs in it at all, not whether it fits at a given position.
		/// </summary>
		public bool IsValidChildName(string parentName, string childName)
		{
			if (string.IsNullOrEmpty(parentName) || string.IsNullOrEmpty(childName))
				return false;
			return elementDict.TryGetValue(parentName, out DTDElement? def) && def.IsValidChildName(childName);
		}

		public IReadOnlyList<string> ValidChildNames(string parentName)
		{
			// An empty parent name stands for the document root, and the DocType enum name is then
			// used as the element name.
			if (string.IsNullOrEmpty(parentName))
				parentName = DocType.ToString();
			if (elementDict.TryGetValue(parentName, out DTDElement? def))
				return def.GetValidChildNames();
			else
				return [];
		}

		public bool IsElementAny(string elementName)
		{
			// Gives true only for a declared element whose model is ANY; unknown names give false.
			return elementDict.TryGetValue(elementName, out DTDElement? def) && def.IsAny;
		}

		public void PerformCheck(XMLTreeNode node)
		{
			// When this node shows ColorAllOK, the code first walks up to the root and repaints
			// the whole tree with ColorOK.
			if (node.ForeColor == XMLTreeNode.ColorAllOK)
			{
				var root = node;
				while (root.Parent is not null)
					root = root.Parent;
				root.SetTreeForeColor(XMLTreeNode.ColorOK);
			}
			// Old results are cleared, so a node that now passes loses its earlier error and
			// tooltip.
			node.ToolTipText = null;
			node.HasError = false;

			CheckAttributes(node);
			if (!node.HasError)
				CheckChildElements(node); //else: No need to check - and child nodes might not even be parsed!

			// Only the direct children's flags are read, so each child must already carry its own
			// result. The loop stops at the first failing child.
			bool hasChildError = false;
			foreach (var child in node.Children)
			{
				hasChildError |= child.HasError || child.HasChildError;
				if (hasChildError)
					break;
			}
			node.HasChildError = hasChildError;

			// An error here marks every ancestor as having a failing descendant.
			if (node.HasError)
			{
				var parent = node.Parent;
				while (parent is not null)
				{
					parent.HasChildError = true;
					parent = parent.Parent;
				}
			}
			else //Update chain recursively
			{
				// Without an error here, an ancestor may have lost its only failing descendant.
				// Each ancestor's flag is therefore recomputed from its own children, from the
				// nearest one up to the root.
				var parent = node.Parent;
				while (parent is not null)
				{
					hasChildError = false;
					foreach (var child in parent.Children)
					{
						hasChildError |= child.HasError | child.HasChildError;
						if (hasChildError)
							break;
					}
					parent.HasChildError = hasChildError;
					parent = parent.Parent;
				}
			}
		}

		/// <summary>
		/// Stops at the first failure, so ToolTipText holds a single message. Every attribute
		/// present on the node must be declared and valid. Then every declaration is checked
		/// against the node's value, which is null for an absent attribute, so missing required or
		/// fixed attributes are caught.
		/// </summary>
		private void CheckAttributes(XMLTreeNode node)
		{
			if (attributesDict.TryGetValue(node.ElementName, out IndexedList<string, DTDAttribute>? list))
			{
				foreach (string name in node.AttributeList.Keys)
				{
					DTDAttribute? attribute = list.GetValueFor(name);
					if (attribute is null)
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDInvalidAttributeName, name);
						return;
					}
					else
					{
						attribute.Check(node.AttributeList.GetValueFor(name), node);
						if (node.HasError)
							return;
					}
				}

				//Check Required and implied!
				foreach (DTDAttribute attribute in list.Values)
				{
					// Attributes already checked in the first loop are checked again. Check only
					// ever sets the error flag, so repeating it gives the same result.
					attribute.Check(node.AttributeList.GetValueFor(attribute.Name), node);
					if (node.HasError)
						return;
				}
			}
			else
			{
				// An undeclared element name is an error, and its children are then not checked.
				node.HasError = true;
				node.ToolTipText = string.Format(PRIVARARes.DTDInvalidElementName, node.ElementName);
			}
		}

		private void CheckChildElements(XMLTreeNode node)
		{
			if (elementDict.TryGetValue(node.ElementName, out DTDElement? elementDefinition))
			{
				// DTDElement.Check sets HasError and ToolTipText on the node itself.
				elementDefinition.Check(node);
			}
			else
			{
				node.HasError = true;
				node.ToolTipText = string.Format(PRIVARARes.DTDInvalidElementName, node.ElementName);
			}
		}

		#endregion Methods
	}

	/// <summary>
	/// A declared attribute: its kind, an optional default and an optional list of allowed values.
	/// </summary>
	internal sealed class DTDAttribute
	{
		#region Properties

		public string Name { get; }

		public DTDAttributeType Type { get; }

		public string? DefaultValue { get; }

		public StringContainer? ValueList { get; }

		#endregion Properties

		#region Constructor

		public DTDAttribute(string name, DTDAttributeType type)
			: this(name, type, null, null)
		{ }

		/// <summary>
		/// The name and default are trimmed, and a whitespace-only default counts as none. IsFixed
		/// and HasDefault need a default, and a default must be among the allowed values when a
		/// list is given; otherwise the constructor throws.
		/// </summary>
		public DTDAttribute(string name, DTDAttributeType type, string? defaultValue, StringContainer? selectionList)
		{
			Name = name.Trim();
			Type = type;
			if (selectionList is not null)
				ValueList = selectionList;
			if (!string.IsNullOrWhiteSpace(defaultValue))
				DefaultValue = defaultValue.Trim();

			if (string.IsNullOrEmpty(Name))
				throw new ArgumentException("Name in DTD Attribute is empty!");
			if (Type == DTDAttributeType.IsFixed && string.IsNullOrEmpty(DefaultValue))
				throw new ArgumentException("No Default for #FIXED provided!");
			if (Type == DTDAttributeType.HasDefault && string.IsNullOrEmpty(DefaultValue))
				throw new ArgumentException("No Default for attribute without #statement provided!");
			if (ValueList is not null && !string.IsNullOrEmpty(DefaultValue) && !ValueList.Contains(DefaultValue))
				throw new ArgumentException("Default value provided is not element of suitable values!");
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// Checks one value and changes the node only on failure. attrValue is null when the
		/// attribute is absent.
		/// </summary>
		internal void Check(string? attrValue, XMLTreeNode node)
		{
			switch (Type)
			{
				// An absent or empty value fails, and a present value must be in ValueList when
				// there is one.
				case DTDAttributeType.IsRequired:
					if (string.IsNullOrEmpty(attrValue))
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDRequiredAttribute, Name);
					}
					else if (ValueList is not null && !ValueList.Contains(attrValue))
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDInvalidAttributeValue, Name, attrValue);
					}
					break;
				// An absent value is accepted, but a present value must be in ValueList when there
				// is one.
				case DTDAttributeType.IsImplied:
				case DTDAttributeType.HasDefault:
					if (!string.IsNullOrEmpty(attrValue) && ValueList is not null && !ValueList.Contains(attrValue))
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDInvalidAttributeValue, Name, attrValue);
					}
					break;
				// The value must equal the default exactly. An absent attribute (null) fails, and
				// so does " x" against the trimmed default "x".
				case DTDAttributeType.IsFixed:
					if (attrValue != DefaultValue)
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDFixedAttributeError, Name, attrValue, DefaultValue);
					}
					break;
				case DTDAttributeType.Invalid:
					// Any non-empty value for an Invalid declaration is reported.
					if (!string.IsNullOrEmpty(attrValue))
					{
						node.HasError = true;
						node.ToolTipText = string.Format(PRIVARARes.DTDInvalidAttribute, Name);
					}
					break;
				default:
					break;
			}
		}

		#endregion Methods
	}

	/// <summary>
	/// Content model of one element: a tree of IDTDElementNode built with the Create methods and
	/// installed with SetRoot. It also holds the backtracking state that Check uses to match child
	/// names against that tree.
	/// </summary>
	internal sealed class DTDElement
	{
		#region Properties

		public string Name { get; private set; }

		public IDTDElementNode? Root { get; private set; }

		internal bool IsAny => Root is DTDElementNodeAny;

		#endregion Properties

		#region IDTDElementNode

		/// <summary>
		/// Check handles ANY and EMPTY roots directly and never calls Next or Reset on them, so
		/// Reset throws and cloning returns the same instance.
		/// </summary>
		private class DTDElementNodeAny : IDTDElementNode
		{
			public DTDElement DTDElement { get; }

			public DTDElementNodeAny(DTDElement element)
			{
				DTDElement = element;
			}

			public void Reset()
			{
				throw new NotImplementedException("Reset of DTDElementNodeAny should never be called!");
			}

			public bool Next() => false;

			public IDTDElementNode ResetedClone() => this;

			/// <summary>
			/// Accepted only as the root, where the parent is null.
			/// </summary>
			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				if (parent is not null)
					throw new ArgumentException("ANY-Element in DTD is not at root position!");
			}
		}

		private class DTDElementNodeEmpty : IDTDElementNode
		{
			public DTDElement DTDElement { get; }

			public DTDElementNodeEmpty(DTDElement element)
			{
				DTDElement = element;
			}

			public void Reset()
			{
				throw new NotImplementedException("Reset of DTDElementNodeEmpty should never be called!");
			}

			public bool Next() => false;

			public IDTDElementNode ResetedClone() => this;

			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				if (parent is not null)
					throw new ArgumentException("EMPTY-Element in DTD is not at root position!");
			}
		}

		/// <summary>
		/// Matches its children one after another; childIndex is the child currently being
		/// advanced.
		/// </summary>
		private class DTDElementNodeSequence : IDTDElementNode
		{
			#region Members

			public DTDElement DTDElement { get; }

			public List<IDTDElementNode> Children { get; }

			private int childIndex;

			#endregion Members

			#region Constructor

			public DTDElementNodeSequence(DTDElement element, params IDTDElementNode[] children)
			{
				DTDElement = element;
				this.Children = new List<IDTDElementNode>(children);
				childIndex = 0;
			}

			#endregion Constructor

			#region Methods

			public void Reset()
			{
				childIndex = 0;
				foreach (IDTDElementNode child in Children)
					child.Reset();
			}

			/// <summary>
			/// A child that finds a match moves the search on to the next child. A child with no
			/// further match is reset, which gives back what it consumed, and the previous child is
			/// asked for its next alternative. The call returns true once all children have
			/// matched, leaving childIndex on the last child so the next call retries from there.
			/// </summary>
			public bool Next()
			{
				do
				{
					if (Children[childIndex].Next())
						childIndex++;
					else
					{
						Children[childIndex].Reset();
						childIndex--;
					}
				}
				while (childIndex >= 0 && childIndex < Children.Count);
				// Backed out past the first child, with every child reset on the way, so
				// childIndex is set back to 0 for a fresh start.
				if (childIndex < 0)
				{
					childIndex = 0;
					return false;
				}
				childIndex = Children.Count - 1;
				return true;
			}

			public IDTDElementNode ResetedClone()
			{
				IDTDElementNode[] children = new IDTDElementNode[Children.Count];
				for (int i = 0; i < children.Length; i++)
					children[i] = Children[i].ResetedClone();
				return new DTDElementNodeSequence(DTDElement, children);
			}

			/// <summary>
			/// Inlines child sequences into this one, so (a,(b,c)) becomes (a,b,c). i-- re-examines
			/// the same position because the first inlined child may itself be a sequence. Each
			/// child then validates itself with this node as its parent.
			/// </summary>
			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				//Optimize: Sequences of Sequences may be merged to one Sequence
				bool hasChilds = true;
				while (hasChilds)
				{
					hasChilds = false;
					for (int i = 0; i < Children.Count; i++)
					{
						if (Children[i] is DTDElementNodeSequence grandChilds)
						{
							Children[i] = grandChilds.Children[0];
							for (int g = 1; g < grandChilds.Children.Count; g++)
								Children.Insert(i + g, grandChilds.Children[g]);
							i--;
							hasChilds = true;
						}
					}
				}
				foreach (IDTDElementNode child in Children)
					child.InternalCheckAndOptimize(this);
			}

			#endregion Methods
		}

		/// <summary>
		/// Matches exactly one of its children, trying them in order.
		/// </summary>
		private class DTDElementNodeChoice : IDTDElementNode
		{
			#region Members

			public DTDElement DTDElement { get; }

			public List<IDTDElementNode> Children { get; }

			private int childIndex;

			#endregion Members

			#region Constructor

			public DTDElementNodeChoice(DTDElement element, params IDTDElementNode[] children)
			{
				DTDElement = element;
				Children = new List<IDTDElementNode>(children);
				childIndex = 0;
			}

			#endregion Constructor

			#region Methods

			public void Reset()
			{
				childIndex = 0;
				foreach (IDTDElementNode child in Children)
					child.Reset();
			}

			/// <summary>
			/// Stays on the current child while it yields further matches, so each call gives the
			/// next alternative. An exhausted child is reset and the next one is tried. After the
			/// last child the call returns false until Reset.
			/// </summary>
			public bool Next()
			{
				while (childIndex < Children.Count)
				{
					if (Children[childIndex].Next())
						return true;
					Children[childIndex].Reset();
					childIndex++;
				}
				return false;
			}

			public IDTDElementNode ResetedClone()
			{
				IDTDElementNode[] children = new IDTDElementNode[Children.Count];
				for (int i = 0; i < children.Length; i++)
					children[i] = Children[i].ResetedClone();
				return new DTDElementNodeChoice(DTDElement, children);
			}

			/// <summary>
			/// Same flattening as the sequence: (a|(b|c)) becomes (a|b|c).
			/// </summary>
			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				//Optimize: Choices of Choices may be merged to one Choice
				bool hasChilds = true;
				while (hasChilds)
				{
					hasChilds = false;
					for (int i = 0; i < Children.Count; i++)
					{
						if (Children[i] is DTDElementNodeChoice grandChilds)
						{
							Children[i] = grandChilds.Children[0];
							for (int g = 1; g < grandChilds.Children.Count; g++)
								Children.Insert(i + g, grandChilds.Children[g]);
							i--;
							hasChilds = true;
						}
					}
				}
				
				foreach (IDTDElementNode child in Children)
					child.InternalCheckAndOptimize(this);
			}

			#endregion Methods
		}

		/// <summary>
		/// Child is only a template. Each occurrence is matched by its own clone in Clones, so
		/// every occurrence keeps separate state.
		/// </summary>
		private class DTDElementNodeVariousTimes : IDTDElementNode
		{
			#region Members

			public DTDElement DTDElement { get; }

			public bool IsOptional;
			public bool IsMultiple;
			private readonly IDTDElementNode Child;
			private readonly List<IDTDElementNode> Clones;

			#endregion Members

			#region Constructor

			public DTDElementNodeVariousTimes(DTDElement element, bool optional, bool multiple, IDTDElementNode child)
			{
				DTDElement = element;

				IsOptional = optional;
				IsMultiple = multiple;
				Child = child;

				Clones = [];
				// A non-optional node needs at least one occurrence, so it starts with one clone.
				if (!IsOptional)
					Clones.Add(Child.ResetedClone());
			}

			#endregion Constructor

			#region Methods

			/// <summary>
			/// Gives back everything the clones consumed, then restores the starting clone count.
			/// </summary>
			public void Reset()
			{
				foreach (IDTDElementNode child in Clones)
					child.Reset();
				Clones.Clear();
				if (!IsOptional)
					Clones.Add(Child.ResetedClone());
			}

			/// <summary>
			/// Tries more occurrences on each later call. Example, (a)* against children a,a: the
			/// first call adds a clone and reports the empty match. The second call matches one a.
			/// The third finds no other way for one clone, so it resets it, adds a second clone and
			/// matches a,a from the start.
			/// </summary>
			public bool Next()
			{
				// Reached only by an optional node without clones. Zero occurrences count as a
				// match, and the clone added here is tried on the next call.
				if (Clones.Count == 0)
				{
					Clones.Add(Child.ResetedClone());
					return true;
				}

				// Backtracks over the existing clones like a sequence, starting with the last one.
				int index = Clones.Count - 1;
				do
				{
					if (Clones[index].Next())
						index++;
					else
					{
						Clones[index].Reset();
						index--;
					}
				}
				while (index >= 0 && index < Clones.Count);

				if (index == Clones.Count)
					return true;

				if (IsMultiple)
				{
					// Backing out reset every clone, so the larger count is matched again from
					// clone 0.
					Clones.Add(Child.ResetedClone());
					index = 0;
					do
					{
						if (Clones[index].Next())
							index++;
						else
						{
							Clones[index].Reset();
							index--;
						}
					}
					while (index >= 0 && index < Clones.Count);
					return index == Clones.Count;

				}
				// Not repeatable and out of alternatives, so the search below this node is
				// exhausted.
				return false;
			}

			public IDTDElementNode ResetedClone()
			{
				return new DTDElementNodeVariousTimes(DTDElement, IsOptional, IsMultiple, Child.ResetedClone());
			}

			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				// A repetition placed directly inside another repetition is rejected.
				if (parent is DTDElementNodeVariousTimes)
					throw new ArgumentException("Nested DTDElementNodeVariousTimes in DTD Parsing: Do not use duplicate Postfix operators (*+?) in DTD");
				Child.InternalCheckAndOptimize(this);
			}

			#endregion Methods
		}

		/// <summary>
		/// Matches a single child element by its ID in ValidChildNames.
		/// </summary>
		private class DTDElementNodeLeaf : IDTDElementNode
		{
			#region Members

			public DTDElement DTDElement { get; }

			public int Index;

			#endregion Members

			/// <summary>
			/// Records whether this leaf consumed a child, so Reset gives back only what was
			/// actually taken.
			/// </summary>
			private bool success;

			#region Constructor

			public DTDElementNodeLeaf(DTDElement element, int index)
			{
				DTDElement = element;

				Index = index;
				success = false;
			}

			#endregion Constructor

			#region Methods

			public void Reset()
			{
				if (success)
					DTDElement.BacktrackingRemove();
				success = false;
			}

			/// <summary>
			/// A leaf has at most one way to match. The first call tries to consume the next child,
			/// and later calls return false until Reset.
			/// </summary>
			public bool Next()
			{
				if (success)
					return false;
				return success = DTDElement.BacktrackingAppend(Index);
			}

			public IDTDElementNode ResetedClone()
			{
				return new DTDElementNodeLeaf(DTDElement, Index);
			}

			public void InternalCheckAndOptimize(IDTDElementNode? parent)
			{
				if(Index > 0)
					return;
				throw new ArgumentException("Missing Child name in DTDElement parsing!");
			}

			#endregion Methods
		}

		#endregion IDTDElementNode

		#region Member

		/// <summary>
		/// Child names used in the model, with their IDs. Leaves hold these IDs, and Check maps the
		/// actual child names to them.
		/// </summary>
		private readonly StringContainer ValidChildNames;

		#endregion Member

		#region Constructor

		internal DTDElement(string elementName)
		{
			if (string.IsNullOrWhiteSpace(elementName))
				throw new ArgumentException("Element name must not be null or empty!");
			Name = elementName;
			Root = null;
			ValidChildNames = [];
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// The keywords ANY and EMPTY give the special nodes. Any other name is registered in
		/// ValidChildNames and becomes a leaf carrying its ID.
		/// </summary>
		internal IDTDElementNode Create(string childElementName)
		{
			if (childElementName == "ANY")
				return new DTDElementNodeAny(this);
			if (childElementName == "EMPTY")
				return new DTDElementNodeEmpty(this);
			return new DTDElementNodeLeaf(this, ValidChildNames.AddAndGetID(childElementName));
		}

		/// <summary>
		/// The postfix operators map as ? to (true,false), * to (true,true) and + to (false,true).
		/// </summary>
		internal IDTDElementNode Create(bool zeroIsAllowed, bool repeat, IDTDElementNode child)
		{
			return new DTDElementNodeVariousTimes(this, zeroIsAllowed, repeat, child);
		}

		internal IDTDElementNode CreateCoice(params IDTDElementNode[] children)
		{
			return new DTDElementNodeChoice(this, children);
		}

		internal IDTDElementNode CreateSequence(params IDTDElementNode[] children)
		{
			return new DTDElementNodeSequence(this, children);
		}

		internal void SetRoot(IDTDElementNode root)
		{
			// Validation and flattening run before the root is stored, so a model that throws
			// leaves Root unchanged.
			root.InternalCheckAndOptimize(null);
			Root = root;
		}

		public IReadOnlyList<string> GetValidChildNames()
		{
			return ValidChildNames.ToList();
		}

		public bool IsValidChildName(string childName)
		{
			// Tests membership only; order and counts are left to Check.
			return ValidChildNames.Contains(childName);
		}

		internal void Check(XMLTreeNode node)
		{
			// Error tracking starts fresh for every check.
			errorIndex = -1;
			errorMessage = null;
			if (Root is null)
			{
				// No model has been set, so any occurrence of this element is reported.
				node.HasError = true;
				node.ToolTipText = string.Format(PRIVARARes.DTDUnexpectedNode, node.ElementName);
				return;
			}
			else if (Root is DTDElementNodeAny)
			{
				// Here ANY accepts no child elements and requires non-empty text.
				if (node.Nodes.Count > 0)
				{
					node.HasError = true;
					node.ToolTipText = string.Format(PRIVARARes.DTDNoChildNodeExpected, node.ElementName);
				}
				else if (string.IsNullOrEmpty(node.PCData))
				{
					node.HasError = true;
					node.ToolTipText = string.Format(PRIVARARes.DTDPCDataExpected, node.ElementName);
				}
			}
			else if (Root is DTDElementNodeEmpty)
			{
				if (node.Nodes.Count > 0)
				{
					node.HasError = true;
					node.ToolTipText = string.Format(PRIVARARes.DTDNoChildNodeExpected, node.ElementName);
				}
				else if (!string.IsNullOrEmpty(node.PCData))
				{
					node.HasError = true;
					node.ToolTipText = string.Format(PRIVARARes.DTDNoPCDataExpected, node.ElementName);
				}
			}
			else
			{
				// A structured model allows no text.
				if (!string.IsNullOrEmpty(node.PCData))
				{
					node.HasError = true;
					node.ToolTipText = string.Format(PRIVARARes.DTDNoPCDataExpected, node.ElementName);
				}
				else
				{
					// Translates child names to IDs; a name that the model never uses fails at
					// once.
					target = new int[node.Nodes.Count];
					targetIndex = 0;
					foreach (XMLTreeNode child in node.Children)
					{
						target[targetIndex] = ValidChildNames.GetID(child.ElementName);
						if (target[targetIndex] < 0)
						{
							node.HasError = true;
							node.ToolTipText = string.Format(PRIVARARes.DTDUnexpectedNode, node.ElementName);
							return;
						}
						targetIndex++;
					}
					// Each Next of the root yields another way the model consumes a prefix of
					// target. Only a way that consumes every child counts as success, so a match
					// that stops early is skipped.
					targetIndex = 0;
					Root.Reset();
					while (Root.Next())
					{
						if (targetIndex == target.Length)
						{
							node.HasError = false;
							return;
						}
					}
					// All alternatives are exhausted, and the tooltip shows the message recorded
					// for the furthest mismatch.
					node.HasError = true;
					node.ToolTipText = errorMessage;
				}
			}
		}

		#region Backtracking

		/// <summary>
		/// Search state shared by every node of this element, which reach it through their
		/// DTDElement property. One Check must finish before another starts on the same element.
		/// </summary>
		private string? errorMessage;
		private int errorIndex;
		/// <summary>
		/// targetIndex counts the children consumed so far; target holds their IDs and is set by
		/// Check.
		/// </summary>
		private int targetIndex;
		private int[] target = null!;

		/// <summary>
		/// Consumes the next child when its ID equals nextValue. A mismatch is recorded only if it
		/// lies at least as far as the last one: a mismatch at position 2 replaces one at position
		/// 1, but not the reverse. Running out of children records a child-expected message.
		/// </summary>
		private bool BacktrackingAppend(int nextValue)
		{
			if (targetIndex == target.Length)
			{
				errorMessage = PRIVARARes.DTDChildExpected;
				errorIndex = targetIndex;
				return false;
			}
			else if (target[targetIndex] == nextValue)
			{
				targetIndex++;
				return true;
			}
			else
			{
				if (targetIndex > errorIndex || errorMessage is null)
				{
					errorMessage = string.Format(PRIVARARes.DTDInvalidChildAtPosition, ValidChildNames.GetString(nextValue), targetIndex);
					errorIndex = targetIndex;
				}
			}
			return false;
		}

		/// <summary>
		/// Undoes one successful BacktrackingAppend; the guard keeps the index from going below
		/// zero.
		/// </summary>
		private void BacktrackingRemove()
		{
			if (targetIndex > 0)
				targetIndex--;
		}

		#endregion Backtracking

		#endregion Methods
	}
}
