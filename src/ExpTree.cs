/*
 * Turns a query text into a binary tree of operator and data nodes, evaluates it over every
 * combination of the query variables' domain rows, and also lets the UI draw, select and step
 * through the tree. The constructor splits and parses the text, and Build must run before anything
 * reads root or levels. ExpTreeBuild fills the disjunction and negation lists that IsSafe later
 * reads. EvalQuery moves through the row combinations with IterArrayStep, which writes the current
 * rows into the shared DomainTable that root.Evaluate reads. BuildAndEval and TraceEval report to
 * the main form through Invoke, and TraceEval pauses on this object's monitor until PauseContinue
 * releases it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;

namespace PRIVARA
{
	public class ExpTree
	{
		/// <summary>
		/// Stays unset until Build runs. DrawTree, Hit, ClearSelected and EvalQuery dereference it,
		/// so they need a built tree.
		/// </summary>
		public ExpNode root;
		/// <summary>
		/// Created from the DataSet in the constructor. It holds the variable registrations and the
		/// current row for each variable, which IterArrayStep writes and evaluation reads.
		/// </summary>
		public DomainTable dtable;
		/// <summary>
		/// Variable names from the query's left side. Their order fixes the order of output column
		/// groups, and the last variable changes fastest during iteration.
		/// </summary>
		public List<string> var;
		/// <summary>
		/// Parallel to var. A null entry means that every column of the variable's first domain
		/// table is copied to the output.
		/// </summary>
		public List<List<string>> col;
		public AppOptions gprops; // víme, jaké máme nastavení

		/// <summary>
		/// Set by Build from root.CountLevels(0). It drives the drawing height, limits
		/// SetVisibleDepth and is the fallback for DeepBreakpoint.
		/// </summary>
		public int levels; // 0 - n následuje počet úrovní stromu počítáno od kořene
		/// <summary>
		/// Set by ComputeCoords. Together with height it forms the bounding box that Hit checks
		/// before searching the tree.
		/// </summary>
		public int width; // šířka výkresu pro dany model v trede ( v px )
		public int height; // výška výkresu pro dany model v trede ( v px )
		
		/// <summary>
		/// Kept in step with each node's breakpoint flag by AddDeleteBreakpoint and
		/// DeleteAllBreakpoints.
		/// </summary>
		public List<ExpNode> break_nodes;
		/// <summary>
		/// Filled while ExpTreeBuild runs, in the order the nodes are created. IsSafe reads the
		/// disjunction and negation lists.
		/// </summary>
		public List<ExpNode> quantifiers_nodes;
		public List<ExpNode> disjunction_nodes;
		public List<ExpNode> negation_nodes;
		
		/// <summary>
		/// Holds each node at most once, because AddToSelected skips nodes already present.
		/// </summary>
		public ArrayList selected_nodes;
		// strom vypadá takto:
		// 0. uzel výsledek porovnání: (  =, <>, ... )      : pouze typ operace, nad kterým se bude porovnávat
		// 1. uzel sloupec nalevo (  muj_klasicky_datatyp )    : vyraz jehož vyhodnocení provedeme jako první ( predavame do typové formy )
		// 2. uzel sloupec napravo ( muj_klasicky_datatyp )    : vyraz jehož vyhodnocení provedeme jako první ( predavame do typové formy )
		public List<KeyValuePair<string,int>> right_side;
		/// <summary>
		/// Target of all the Invoke calls. BuildAndEval and TraceEval return at once when it is
		/// null, but EvalQuery in trace mode uses it without a check.
		/// </summary>
		public MainForm main_form;

		/// <summary>
		/// Splits the query into a left token list (variables and columns) and a right token list
		/// (the formula). Each token pairs its text with its position in the input, so errors can
		/// point to a range. Special characters become operator tokens, and the left side is parsed
		/// into var and col. The tree itself is not built here.
		/// </summary>
		public ExpTree( string input, DataSet dset, AppOptions gproperties, MainForm mainform )
		{
			// Checked before DomainTable is constructed from the DataSet.
			if( dset == null )
			{
				ApplicationErrors.error( ApplicationErrors.ErrorName.E_NULL_DATASET );
			}

			dtable = new DomainTable( dset, mainform, this );

			int errpos = -1, errlen = 0;
			List<KeyValuePair<string, int>> left_side, right_side;
			if( !Parser.SplitPRIVARAQuery( input, out left_side, out right_side, out errpos, out errlen ) )
			{
				ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED, errpos, errlen );
			}

			left_side = Parser.ConvertSpecCharsToOperInList( left_side );
			right_side = Parser.ConvertSpecCharsToOperInList( right_side );
			
			// Keeps the full input with newlines removed, separate from the token lists.
			query_string = Parser.RemoveNewLines( input );

			if( !Parser.ParseLeftSide( left_side, out var, out col, out errpos, out errlen ) )
			{
				ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_LEFT_SIDE, errpos, errlen );
			}

			gprops = gproperties;
			selected_nodes = new ArrayList();

			// The converted formula tokens are kept for Build, which passes this same list to
			// ExpTreeBuild.
			this.right_side = right_side;
			this.main_form = mainform;
			
			this.suspended = false;
			
			this.quantifiers_nodes = new List<ExpNode>();
			this.disjunction_nodes = new List<ExpNode>();
			this.negation_nodes = new List<ExpNode>();
			this.break_nodes = new List<ExpNode>();
		}

		public bool Suspended
		{
			get{return suspended;}
			set{suspended = value;}
		}
		
		/// <summary>
		/// Sorts break_nodes in place with ExpNode.CompareDepth and returns the level of the last
		/// node. With no breakpoints it returns levels, so tracing covers the whole tree.
		/// </summary>
		public int DeepBreakpoint
		{
			get
			{
				if( break_nodes.Count > 0 )
				{
					break_nodes.Sort(ExpNode.CompareDepth);
					return break_nodes[break_nodes.Count - 1].level;
				}
				else
				{
					return this.levels;
				}
			}
		}
		
		/// <summary>
		/// A node already in the list is ignored, so it is neither redrawn nor added twice.
		/// Otherwise it is flagged and its body is redrawn highlighted.
		/// </summary>
		public void AddToSelected( ExpNode node, Graphics g )
		{
			if( selected_nodes.Contains( node ) )
			{
				// nop, já je tam
				return;
			}

			node.selected = true;
			node.DrawBody( g, gprops, true );
			selected_nodes.Add( node );
		}
		
		/// <summary>
		/// Blocks the calling thread while Suspended is true, waiting on this object's monitor. The
		/// flag is checked again after every wake, so a pulse that arrives while the tree is still
		/// suspended does not release it. If the flag is already false, the method returns without
		/// waiting.
		/// </summary>
		protected void DetectTreeEvalSuspend()
		{
			lock( this )
			{
				while( Suspended )
				{
					Monitor.Wait( this );
				}
			}
		}
		
		/// <summary>
		/// Whether the node goes into the list or out of it depends on the flag before it is
		/// flipped, which keeps list membership and the flag in agreement. break_active is cleared
		/// either way, and the node keeps its selection highlight when redrawn.
		/// </summary>
		public void AddDeleteBreakpoint( ExpNode node, Graphics g )
		{
			if( node.breakpoint )
			{
				break_nodes.Remove(node);
			}
			else
			{
				break_nodes.Add(node);
			}
			
			node.breakpoint = !node.breakpoint;
			node.break_active = false;
			
			node.DrawBody( g, gprops, node.selected );
		}
		
		/// <summary>
		/// Flags are cleared and nodes redrawn inside the loop, and the list is emptied only
		/// afterwards, because changing a List while a foreach runs over it throws.
		/// </summary>
		public void DeleteAllBreakpoints( Graphics g )
		{
			foreach (ExpNode node in break_nodes)
			{
				node.breakpoint = false;
				node.break_active = false;
				
				node.DrawBody( g, gprops, node.selected );
			}
			
			break_nodes.Clear();
		}

		/// <summary>
		/// Only the flags are cleared on each node. The whole tree is then redrawn once from the
		/// root instead of node by node.
		/// </summary>
		public void ClearSelected( Graphics g )
		{
			foreach( ExpNode node in selected_nodes )
			{
				node.selected = false;
			}
			root.Draw( g, gprops, true );
			selected_nodes.Clear();
		}

		/// <summary>
		/// A depth beyond the tree's levels is ignored and the current visibility is left
		/// unchanged.
		/// </summary>
		public void SetVisibleDepth( int border_level )
		{
			// nastavit, co se zobrazi
			if( border_level > this.levels )
			{
				// kdyS mame delku, tak se to nezmuze ani nahodou
				return;
			}

			this.root.SetVisibleDepth( border_level );
		}

		public void SetGraphProperties( AppOptions g )
		{
			this.gprops = g;
		}

		/// <summary>
		/// Must run after Build, because it needs root and levels. Example: with Vertical dist 40,
		/// NodeMaxHeight 30, levels 3 and Y offset 10, height = (40 + 30) * 3 + 10 = 220.
		/// </summary>
		public void ComputeCoords()
		{
			width = root.ComputeCoords( (int)gprops.dimensions[ "X offset" ], gprops );
			height = Convert.ToInt32( ( ( (int)gprops.dimensions[ "Vertical dist" ] ) + gprops.NodeMaxHeight ) * levels + (int)gprops.dimensions[ "Y offset" ] );
		}

		public void DrawTree( Graphics g )
		{
			this.root.Draw( g, gprops, false );
		}

		/// <summary>
		/// The edges are inclusive. Points outside the rectangle from X offset to X offset + width
		/// and from Y offset to Y offset + height return null without walking the tree, so
		/// ComputeCoords must have set width and height first.
		/// </summary>
		public ExpNode Hit( int x, int y )
		{
			if( x < (int)this.gprops.dimensions[ "X offset" ] || x > (int)this.gprops.dimensions[ "X offset" ] + this.width || y < (int)this.gprops.dimensions[ "Y offset" ] || y > (int)this.gprops.dimensions[ "Y offset" ] + this.height )
			{
				// nechces me, jdu spat...
				return null;
			}

			// OK, vis mu kde se zabyva, muzem si s nim hrat...
			return this.root.Hit( x, y, gprops );
		}
		
		/// <summary>
		/// Works like an odometer over the iterators, where iteridx is the digit to advance
		/// (EvalQuery passes the last one). Example with two variables of 2 and 3 rows: the
		/// combinations come out as (0,0), (0,1), (0,2), (1,0) … (1,2), then the method returns
		/// false after six combinations. A negative iteridx means every digit has been used up.
		/// </summary>
		public static bool IterArrayStep( DomainTable dtable, List<IEnumerator> iters, int iteridx, List<int> dtable_iter_idxs )
		{
			if( iteridx < 0 )
			{
				return false;
			}
			
			// A null current row in the last variable's slot marks the first call. Every iterator
			// then moves to its first row and true is returned without advancing, so the first
			// combination is evaluated too.
			if( dtable.rows[dtable_iter_idxs[iters.Count-1]] == null ) // jeste jsme neprosli iterate_over
			{
				// prvni opsani do vsech dtable ( jednorazovy pocatecni inicializacni blok )
				for( int i = 0; i < iters.Count; i++ )
				{
					if( iters[i].MoveNext() )
					{
						// tady nesmi byt null, protoze jinak already fired ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUARY_VARIABLE_VALUE_NOTASSIGNED );
						dtable.AssignRow( dtable_iter_idxs[i], (DataRow)iters[i].Current );
					}
				}
				// prvni inicializace OK
				return true;
			}
			
			
			// Advances only the chosen digit. Rows of the other variables stay assigned from
			// earlier steps.
			bool moved = iters[iteridx].MoveNext();
			
			if( moved )
			{
				// do danné dtable priradim
				dtable.AssignRow( dtable_iter_idxs[iteridx], (DataRow)iters[iteridx].Current );
			}
			else
			{
				// dostal jsem se na konec svého iterátoru opakujem to samé pro toho nadtim
				// pokud na nejakem uz neni dalsi array je konec -> return false
				if( !IterArrayStep( dtable, iters, iteridx - 1, dtable_iter_idxs ) )
				{
					return false;
				}
				// rekurze OK -> jsem v pohode, resetnu a posunu dal
				iters[iteridx].Reset();
				iters[iteridx].MoveNext();
				dtable.AssignRow( dtable_iter_idxs[iteridx], (DataRow)iters[iteridx].Current );
			}
			
			
			
			
			return true;
		}

		/// <summary>
		/// Looks for a prefix FOREACH, EXISTS or NOT at bracket depth 0. It returns 1 with the
		/// bound variables in l_output and the body in r_output. It returns -1 when there is no
		/// such operator and one outer pair of parentheses wraps the whole input, and 0 in every
		/// other case. Example: "FOREACH x , y body…" yields left [x, y], and right starts at the
		/// first token after y.
		/// </summary>
		public static int SplitPreOrder( List<KeyValuePair<string, int>> input, out List<KeyValuePair<string, int>> l_output, out List<KeyValuePair<string, int>> r_output, out OperationType type_output )
		{
			List<KeyValuePair<string, int>> left_side = new List<KeyValuePair<string, int>>();
			List<KeyValuePair<string, int>> right_side = new List<KeyValuePair<string, int>>();
			l_output = left_side;
			r_output = right_side;
			OperationType op = OperationType.FOREACH;
			
			// Empty input returns 0 with FOREACH as a default type and empty outputs.
			if( input.Count == 0 )
			{
				type_output = OperationType.FOREACH;
				return 0;
			}
			
			IEnumerator<KeyValuePair<string, int>> enumerator = input.GetEnumerator();

			int par_depth = 0;
			int i = 0;
			// Counts how often the depth comes back to 0. "(a) AND (b)" gives 2, so its first and
			// last brackets are not one pair and are not stripped.
			int closed_paren = 0;

			bool found = false;

			// The found check follows MoveNext, so the loop stops right after the operator token
			// without counting it in i.
			while( enumerator.MoveNext() && !found )
			{
				if( enumerator.Current.Key.CompareTo( "(" ) == 0 )
				{
					par_depth++;
					i++;
				}
				else if( enumerator.Current.Key.CompareTo( ")" ) == 0 )
				{
					par_depth--;
					i++;
					// sem se zabloudilo pouze v pripade pokus je to prvni vyskyt operatoru, nemelo by byt jich na stejne uzvni vice
					if( par_depth == 0 )
					{
						closed_paren++;
					}
				}
				else
				{
					// Operators inside parentheses are skipped here. They belong to
					// sub-expressions that later recursion will split.
					if( par_depth == 0 && ( enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.FOREACH ) ) == 0 || enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.EXISTS ) ) == 0 || enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.NOT ) ) == 0 ) )
					{
						// nize uz je v tomhle volani vsechno , co je roztiknute do |x, y| je dole jakoby za zavorkou
						found = true;

						if( enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.FOREACH ) ) == 0 )
						{
							op = OperationType.FOREACH;
						}
						if( enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.EXISTS ) ) == 0 )
						{
							op = OperationType.EXISTS;
						}
						if( enumerator.Current.Key.CompareTo( Parser.OperTypeToStr( OperationType.NOT ) ) == 0 )
						{
							op = OperationType.NOT;
						}
					}
					else
					{
						// i counts every token before the operator, brackets included, so any
						// value above 0 means the operator was not first.
						i++;
					}
				}
			}

			// konec cyklu
			if( found )
			{
				if( i > 0 )
				{
					// operator neni na zacatku vyrazu
					ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED, input[0].Value, input[0].Key.Length );
				}

				// NOT takes no variable list. Everything after the operator becomes the operand,
				// and left_side stays empty.
				if( op == OperationType.NOT )
				{
					// logicka negace nebere jeden operand...
					for( int j = i + 1; j < input.Count; j++ )
					{
						right_side.Add( input[j] );
					}
				}
				else
				{
					int j = 0;
					// pri negaci indexujeme od 1, protoze 0 je za¨ñtek nova (index +1) a operator je jeste 1 pred (index + 2)
					if( input.Count < 3 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, Parser.OperTypeToStr( op ), input[0].Value, 1 );
					}
					if( !Parser.IsIdentifier( input[i+1].Key ) )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, Parser.OperTypeToStr( op ), input[i + 1].Value, input[i + 1].Key.Length );
					}
					
					left_side.Add( input[i + 1] );

					j = i + 2;

					// Variables separated by commas are gathered two tokens at a time. When the
					// loop stops, j points at the first token of the body.
					while( input[j].Key.CompareTo( "," ) == 0 )
					{
						// A comma must be followed by a variable and at least one more token, so
						// fewer than j + 3 tokens is reported at the comma.
						if( input.Count < j + 3 )
						{
							ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, Parser.OperTypeToStr( op ), input[j].Value, input[j].Key.Length );
						}
						
						if( Parser.IsIdentifier( input[j + 1].Key ) )
						{
							left_side.Add( input[j + 1] );
						}
						else
						{
							ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, Parser.OperTypeToStr( op ), input[j + 1].Value, input[j + 1].Key.Length );
						}
						
						j += 2;
					}

					for( int k = j; k < input.Count; k++ )
					{
						right_side.Add( input[k] );
					}

				}

				l_output = left_side;
				r_output = right_side;
				type_output = op;
				return 1;
			}
			else
			{
				// to je mi to +)
				// rekurze zpod nas s 0 a 1 vysla s -2 ... hmmm
				// vyvest globalni operaci z globalni zavorky - 1.vysvetlivka
				l_output = left_side;
				r_output = right_side;
				type_output = OperationType.FOREACH;
				// pokus je posledni znak ")" a celek je v jedne zavorce
				if( input[0].Key.CompareTo("(") == 0 )
				{
					// closed_paren == 1 ensures the opening bracket is matched by the final one,
					// so stripping both keeps the expression balanced.
					if( input[input.Count - 1].Key.CompareTo( ")" ) == 0 && closed_paren == 1 )
					{
						// rekurze tady pro vynechavani prvni a posledni zavorky
						return -1;
					}
				}
				return 0;
			}

		}

		/// <summary>
		/// Recognises exactly four tokens shaped like name ( arg ). Example: "P ( x )" gives left
		/// [P] and right [x] and returns 1. Any other shape returns 0 with empty lists.
		/// </summary>
		public static int SplitPredicate( List<KeyValuePair<string, int>> input, out List<KeyValuePair<string, int>> l_output, out List<KeyValuePair<string, int>> r_output )
		{
			List<KeyValuePair<string, int>> left_side = new List<KeyValuePair<string, int>>();
			List<KeyValuePair<string, int>> right_side = new List<KeyValuePair<string, int>>();

			if( input.Count == 4 )
			{
				if( input[1].Key.CompareTo( "(" ) == 0 )
				{
					if( input[3].Key.CompareTo( ")" ) == 0 )
					{
						//vracejici hodnota
						left_side.Add( input[0] );
						right_side.Add( input[2] );

						l_output = left_side;
						r_output = right_side;

						return 1;
					}
				}
			}

			l_output = left_side;
			r_output = right_side;

			return 0;
		}
		
		/// <summary>
		/// Recursive descent that tries the operators in a fixed order: LOGIMP, LOGEQ, AND, OR, the
		/// quantifier or NOT prefix, =, &lt;&gt;, &gt;=, &lt;=, &gt;, &lt;, +, -, *, /, projection,
		/// predicate, and then a single token. The first split that returns 1 becomes the node, and
		/// both sides are built recursively. An operator tried earlier therefore ends up nearer the
		/// root, which makes it bind more loosely.
		/// </summary>
		private ExpNode ExpTreeBuild( List<KeyValuePair<string, int>> input )
		{
			List<KeyValuePair<string, int>> left_side, right_side;
			OperationType op;
			int errpos = -1, errlen = 0;

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.LOGIMP ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "LOGIMP", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.LOGIMP, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );
					return node;
				// Only the LOGIMP attempt handles -1. It strips the outer brackets and starts the
				// whole order again on the inner tokens.
				case -1:
					// The tokens are removed in place, so the caller's list changes as well. On
					// the first call that list is the stored right_side.
					if( input.Count > 1 )
					{
						// vybiram zavorky kolem e-li jsme ne.. nemazat bacha
						input.RemoveAt( 0 );
						input.RemoveAt( input.Count - 1 );
					}
					return ExpTreeBuild( input );
				case 0:
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.LOGEQ ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "LOGEQ", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.LOGEQ, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );
					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.AND ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "AND", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.AND, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );
					return node;
				default:
					break;
			}
			
			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.OR ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "OR", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.OR, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );
					// Each OR node is recorded so that IsSafe can compare the free variables of
					// its two sides.
					disjunction_nodes.Add( node );
					return node;
				default:
					break;
			}

			// Reached only when none of the connective splits succeeded on this token list.
			switch( SplitPreOrder( input, out left_side, out right_side, out op ) )
			{
				case 1:
					// The error range is the operator token at position 0 with length 1.
					ExpNode node = new OperNode( op, input, this, input[0].Value, 1 );
					if( op == OperationType.NOT )
					{
						// NOT is unary. Its operand goes in right, like a quantifier's body.
						node.left = null;
						negation_nodes.Add( node );
					}
					else
					{
						quantifiers_nodes.Add( node );
						node.left = new DataNode( left_side, this, left_side[0].Value, left_side[0].Key.Length );
						node.left.left = null;
						node.left.right = null;
						// Holds more than one bound variable. For x, y, the names go into Vdata
						// and Sdata becomes "x, y". Each name is registered in dtable with this
						// quantifier node, and the data node is marked as already evaluated.
						if( node.left.query.Count > 1 ) // vars = List<string>        -> muze byt nejvyse jeden view uzel s  typem DataType.VIEW
						{
							((DataNode)node.left).Vdata = new string[node.left.query.Count];
							node.left.Sdata = "";
							for (int i = 0; i < node.left.query.Count; i++)
							{
								if (i > 0)
								{
									node.left.Sdata += ", ";
								}
								if( Parser.IsIdentifier( node.left.query[i].Key ) )
								{
									((DataNode)node.left).Vdata[i] = node.left.query[i].Key;
									node.left.Sdata += node.left.query[i].Key;
									dtable.AddVariable( node.left.query[i].Key, node );
								}
								else
								{
									ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_NOTVAR, node.left.query[i].Key, node.left.query[i].Value, node.left.query[i].Key.Length );
								}
							}
							node.left.node_type = DataType.MVARIABLE;
							((DataNode)node.left).evaluated = true;
						}
						else	// pouze jedna hodnota -> nastavime jakou to je (transform key od identifikace poparsovaneho retezce...
						{
							// A single bound variable must be an identifier. It is registered with
							// the quantifier node and typed VARIABLE.
							if( Parser.IsIdentifier( node.left.query[0].Key ) )
							{
								node.left.node_type = DataType.VARIABLE;
								node.left.Sdata = node.left.query[0].Key;
								dtable.AddVariable( node.left.Sdata, node );
								((DataNode)node.left).evaluated = true;
							}
							else
							{
								ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_NOTVARSTRNO, node.left.query[0].Key, node.left.query[0].Value, node.left.query[0].Key.Length );
							}
						}
						// pokud je to identifikator, tak nepromenna -- pokud cokoliv jineho, konstanta....
					}
					

					// The body becomes the quantifier's right child.
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}
			// rozdelovat stejne ( jedine ve sloupci, onen blbec informix lezici v jihokorejske toalete si slovicko EQUAL rezervoval pro sebe
			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.EQ ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "=", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.EQ, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side);
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.NE ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						// These two-character operators report a fixed error length of 2 instead
						// of errlen.
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<>", errpos, 2 );
					}
					ExpNode node = new OperNode( OperationType.NE, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.GE ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, ">=", errpos, 2 );
					}
					ExpNode node = new OperNode( OperationType.GE, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.LE ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<=", errpos, 2 );
					}
					ExpNode node = new OperNode( OperationType.LE, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.GT ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, ">", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.GT, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.LT ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<", errpos, errlen );
					}

					ExpNode node = new OperNode( OperationType.LT, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.PLUS ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "+", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.PLUS, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.MINUS ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					// Only the right operand is required. An empty left side gives a unary minus
					// with a null left child.
					if( right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "-", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.MINUS, input, this, errpos, errlen );

					if( left_side.Count == 0 )
					{
						node.left = null;
					}
					else
					{
						node.left = ExpTreeBuild( left_side );
					}

					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.MULTI ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "*", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.MULTI, input, this, errpos, errlen );

					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}

			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.DIV ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "/", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.DIV, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}
		
			switch( Parser.SplitOp( input, Parser.OperTypeToStr( OperationType.PROJECTION ), out left_side, out right_side, out errpos, out errlen ) )
			{
				case 1:
					if( left_side.Count == 0 || right_side.Count == 0 )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "PROJECTION", errpos, errlen );
					}
					ExpNode node = new OperNode( OperationType.PROJECTION, input, this, errpos, errlen );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}
		
			// Reached only for a four-token name ( arg ) form. Both tokens must be identifiers,
			// and the argument and the name are passed to dtable.AddVariable. Each child is built
			// from one token and therefore becomes a data leaf.
			switch( SplitPredicate( input, out left_side, out right_side ) )
			{
				case 1:
					if( !Parser.IsIdentifier( left_side[ 0 ].Key ) )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "PREDICATE", left_side[ 0 ].Value, left_side[ 0 ].Key.Length );
					}
					if( !Parser.IsIdentifier( right_side[ 0 ].Key ) )
					{
						ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "PREDICATE", right_side[ 0 ].Value, right_side[ 0 ].Key.Length );
					}
					dtable.AddVariable( right_side[ 0 ].Key, left_side[ 0 ].Key );
					ExpNode node = new OperNode( OperationType.PREDICATE, input, this, left_side[ 0 ].Value, 0 );
					node.left = ExpTreeBuild( left_side );
					node.right = ExpTreeBuild( right_side );

					return node;
				default:
					break;
			}
			
			
			// A single token becomes a leaf. Its kind, such as a value or a column, is left to
			// DataNode.
			if( input.Count == 1 )
			{
				// jeden prvek okolo nejsou zavorky => je to mozna prvek : vrci prazdnej retezec, mozna hodnota, mozna sloupec... hm
				ExpNode node = new DataNode( input, this, input[ 0 ].Value, input[ 0 ].Key.Length );
					node.left = null;
					node.right = null;
					return node;
			}

			ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED );
			return new DataNode( null, null, -1, 0 );
		}
		
		/// <summary>
		/// The left-side variables are registered before the tree exists, and quantifier variables
		/// are registered later during ExpTreeBuild. The first var.Count entries of root_nodes are
		/// then overwritten with the new root. levels is set only when a root was produced.
		/// </summary>
		public void Build()
		{
			foreach( string str in var )
			{
				dtable.AddVariable( str, root );
			}
			this.root = ExpTreeBuild( this.right_side );
			for( int i = 0; i < var.Count; i++ )
			{
				dtable.root_nodes[ i ] = root;
			}
		
			if( root != null )
				this.levels = root.CountLevels( 0 ); // 0 -> pocatecni uroven
		}
		
		/// <summary>
		/// Name given to the result DataTable that EvalQuery returns.
		/// </summary>
		public static string output_tbl_name = "RESULT";
		public static string string_date_format = "dd.MM.yyyy";
		/// <summary>
		/// First builds the output schema and one iterator per variable. It then walks every row
		/// combination with IterArrayStep and evaluates the tree for each one. A row is emitted
		/// only when the root evaluates to a true BOOL and the same values are not already in the
		/// output. Example: variables with 3 and 4 rows give a progress total of 12 evaluations.
		/// </summary>
		public System.Data.DataTable EvalQuery( List<string> var, List<List<string>> col, ExpTree.EvalMode mode )
		{
			// setting ecaluation mode
			dtable.EvalMode = mode;
			dtable.progress.Reset();
			dtable.progress.SetMostRight( root.MostRight() );
			// prvorepublikova inicializace pomocnych promennych
			int j, start_root_col = 0;
			DataTable answ = new DataTable( output_tbl_name );
			List<int> d_tbl_idx_per_var = new List<int>();
			List<System.Collections.IEnumerator> iters_list = new List<System.Collections.IEnumerator>();
			List<List<KeyValuePair<string,string>>> added_cols = new List<List<KeyValuePair<string,string>>>();
			System.Collections.IEnumerator iter = null;
			int tbl_records_count = 1;
			Type type_output;
			// naprosto extremni kombinatorika -> kartezske *

			// nejprve extrakce dat z prostredi....
			// input atributu predstavuje var_list => zde zpracujeme metodu (output)
			// naplneni d_tbl a tablu :)
			int x;
			for( int i = 0; i < var.Count; i++ )
			{
				// Fetches the table index for each variable. That index is where IterArrayStep
				// writes the variable's current row.
				d_tbl_idx_per_var.Add( dtable.FindVariable( var[ i ] ) );
				// pokud to je -1 tak tu promenou nemame k dispozici, tudiz vyhod chybovou hlasku s nazvem neinicializovane promenne, pripadne prislusneho sloupce
				if( d_tbl_idx_per_var[ i ] == -1 )
				{
					ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_VARIABLE_DOMAIN_UNK, var[ i ] );
				}

				// The product of all row counts is the number of combinations, which is used only
				// for the progress total.
				tbl_records_count *= dtable.GetVariableRowCount( var[ i ] );// domensa je v poradku

				iter = dtable.GetVariableIterator( var[ i ] );
				if( iter == null )
				{
					ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, var[ i ] );
				}
				iters_list.Add( iter );

				added_cols.Add( new List<KeyValuePair<string,string>>() ); // pridej dalsi sadu sloupcu
				if( col[ i ] != null )
				{
					for( j = 0; j < col[ i ].Count; j++ )
					{
						// KeyValuePair<string,string>(sloupec, promenna) 
						// kopiruj sloupce, ktere chces prenest do df vysledku
						added_cols[ i ].Add( new KeyValuePair<string,string>( col[ i ][ j ], var[ i ] + "." + col[ i ][ j ] ) );
						// Only checks that the requested column exists in the variable's first
						// domain (-1 means it does not) and fetches its type for the output
						// column.
						start_root_col = dtable.GetColumnNo( dtable.GetVariableFirstDomain( d_tbl_idx_per_var[ i ] ), added_cols[ i ][ j ].Key, out type_output );
						if( start_root_col == -1 )
						{
							ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_INVALID_COLUMN_NAME, added_cols[ i ][ j ].Key );
						}
						// Output columns are named "variable.column", e.g. "x.name", so the same
						// column under two variables does not clash. Asking twice for the same
						// variable and column is an error.
						if( answ.Columns.Contains( added_cols[ i ][ j ].Value ) )
						{
							ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_DUPLICATE_COLUMN_NAME, added_cols[ i ][ j ].Value );
						}
						answ.Columns.Add( added_cols[ i ][ j ].Value, type_output );
					}
				}
				else
				{
					// With no column list, every column of the first domain table is copied under
					// the variable's prefix.
					System.Data.DataTable curr_tbl = dtable.GetDTable( dtable.GetVariableFirstDomain( d_tbl_idx_per_var[ i ] ) );
					for( x = 0; x < curr_tbl.Columns.Count; x++ )
					{
						added_cols[ i ].Add( new KeyValuePair<string,string>( curr_tbl.Columns[ x ].ColumnName, var[ i ] + "." + curr_tbl.Columns[ x ].ColumnName ) );
						answ.Columns.Add( added_cols[ i ][ x ].Value, curr_tbl.Columns[ x ].DataType );
					}
				}
			}

			dtable.progress.NewTable( tbl_records_count );
			dtable.progress.Inside();
			
			// nynimto na¨ñ´ñte celý tabl o velikosti list_k1 x list_k2 x ... pomoci indexu 0,0,0,0,... a9,9,9,9
			System.Data.DataRow r;
			
			// sloupce pro kontrolu unikatnosti radku, to je 
			System.Data.DataColumn[] cols = new DataColumn[ answ.Columns.Count ];
			for( int i = 0; i < answ.Columns.Count; i++ )
			{
				cols[ i ] = answ.Columns[ i ];
			}

			// ten uz nebudu chtit!
			
			// ukaz vyhledavani
			if( mode == ExpTree.EvalMode.TRACE_MODE )
			{
				main_form.Invoke( main_form.dAssignTblStruct, new object[] { answ }  );
			}

			while( IterArrayStep( dtable, iters_list, iters_list.Count - 1, d_tbl_idx_per_var ) )// na konec v paramentru  proste pokazde kolik jich je v seznamu inkrements
			{
				root.Evaluate( dtable, false, 0 ); // je v nem vystup pokud ma menit query - nestabilizovat...
				// The whole formula must yield a boolean. Otherwise an error is reported, and null
				// is returned if evaluation continues past it.
				if( !root.IdenticalType( DataType.BOOL ) )
				{
					ApplicationErrors.error( ApplicationErrors.ErrorName.E_QUERY_MALFORMED_NOT_BOOL );
					return null;
				}
				if( root.Bdata == true )
				{
					r = answ.NewRow();
					// proiteruj vsechny sloupce ( foreach dalsi sada sloupcu ) a vem ze vsech sad dat . . tentokrat bez cachovani pocitadla...
					for( int i = 0; i < added_cols.Count; i++ )
					{
						// iteruj pres vsechny sloupce a nacpi hodnoty
						for( int k = 0; k < added_cols[ i ].Count; k++ )
						{
							r[ added_cols[ i ][ k ].Value ] = ((DataRow)dtable.rows[ i ])[ added_cols[ i ][ k ].Key ];
						}
					}

					// Linear scan of the rows already added, so the total cost grows with the
					// square of the number of result rows.
					if( !ContainsRow( answ, cols, r ) )
					{
						answ.Rows.Add( r );
						// ukaz evaulation process
						if( mode == ExpTree.EvalMode.TRACE_MODE )
						{
							main_form.Invoke( main_form.dAssignRow, new object[] { r } );
						}
					}
					else
					{
						// neukazuj nic, false = neukladej kopii ( nemame cachovanou radku ), true = pridej vse
						// vypripade, ze ramcujeme cely vyber ( to je na funkci agregace vyberu ) )
						// nelze pouzit tu funkci na porovnani, musime ProjVYber = Vyber vsechny zaktivni prvky patri jiz do vyberu
						// na zaver je to dulezité, protoze by se pokad z pameti v mode mode == Trace_mode mazaly hrany vyberu (v main form)
						// byt ti to tam stejne nemusi nutne sedet, o to se me v merze mode == ExpTree.EvalMode.TRACE_MODE nezaujima to uz...
						if( mode == ExpTree.EvalMode.TRACE_MODE )
						{
							main_form.Invoke( main_form.dWriteOutput, new object[] { "    => row duplicity, row was not added to output" } );
						}
					}
				}
			}
			return answ;
		}
		
		/// <summary>
		/// Compares the values column by column with object.Equals, which treats two DBNull values
		/// as equal. With an empty column array, any existing row counts as a match.
		/// </summary>
		private static bool ContainsRow( DataTable tbl, DataColumn[] cols, DataRow r )
		{
			foreach( DataRow row in tbl.Rows )
			{
				bool same = true;
				foreach( DataColumn c in cols )
				{
					if( !object.Equals( row[ c ], r[ c ] ) )
					{
						same = false;
						break;
					}
				}
				if( same )
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Uses the variables and columns parsed from the query's left side.
		/// </summary>
		public System.Data.DataTable EvalQuery( ExpTree.EvalMode mode )
		{
			return EvalQuery( var, col, mode );
		}
		
		/// <summary>
		/// Intended for a worker thread, so every UI update goes through Invoke. Steps run in
		/// order: build, evaluate, show the table, report whether the query is safe, then signal
		/// completion. Only ExprEvaluationException is caught and forwarded to the form, and it
		/// skips the later steps including the finished signal.
		/// </summary>
		public void BuildAndEval()
		{
			if( main_form == null )
				return;
			try
			{
				main_form.Invoke( main_form.dWriteStatus, new object[] { "Tree building..." } );
				Build();
				main_form.Invoke( main_form.dWriteOutput, new object[] { "    => tree build successful" } );
				
				main_form.Invoke( main_form.dWriteStatus, new object[] { "Query evaluating..." } );
				
				System.Data.DataTable answ = EvalQuery( ExpTree.EvalMode.RUN_MODE );
				
				main_form.Invoke( main_form.dWriteStatus, new object[] { "" } );
				main_form.Invoke( main_form.dWriteOutput, new object[] { "    => evaluation successful" } );
				
				main_form.Invoke( main_form.dAssignTbl, new object[] { answ } );
				
				// Safety is judged after evaluation, from the node lists and the tree that Build
				// produced.
				if( IsSafe() )
				{
					main_form.Invoke( main_form.dWriteOutput, new object[] { "    => query is safe" } );
				}
				else
				{
					main_form.Invoke( main_form.dWriteOutput, new object[] { "    => query is not safe" } );
				}
				
				main_form.Invoke( main_form.dEvalThreadFinished );
			}
			catch( ExprEvaluationException e )
			{
				main_form.Invoke( main_form.dEvalException, new object[] { e.GetMessage(), e.GetErrPos(), e.GetErrLen() } );
			}
		}
		
		/// <summary>
		/// Marks each left-side variable as traced, then lets the tree mark variables down to the
		/// deepest breakpoint level.
		/// </summary>
		public void SetTraceVariables()
		{
			foreach( string str in var )
			{
				dtable.SetTraceVariable( str, true );
			}
			root.FindTraceVariables( this.DeepBreakpoint );
		}
		
		/// <summary>
		/// Does not call Build, so the tree must already be built. The flag is set before dBreak is
		/// invoked and before the wait, so evaluation starts only after PauseContinue. The result
		/// table is discarded because trace mode sends rows to the form as they are found. After
		/// evaluation the thread pauses once more before signalling completion.
		/// </summary>
		public void TraceEval()
		{
			if( main_form == null )
				return;
			try
			{
				// The flag is set before the UI is told about the break. A resume that comes
				// before the wait starts then finds the flag already cleared, so it is not lost.
				this.Suspended = true;
				main_form.Invoke( main_form.dBreak );
				DetectTreeEvalSuspend();
				
				main_form.Invoke( main_form.dWriteStatus, new object[] { "Query evaluating..." } );
				EvalQuery( ExpTree.EvalMode.TRACE_MODE );	// ignorace vytvorit prazdneho tabula :-)
				main_form.Invoke( main_form.dWriteStatus, new object[] { "" } );
				
				main_form.Invoke( main_form.dWriteOutput, new object[] { "    => evaluation successful" } );
				
				
				this.Suspended = true;
				// When there is no step pause, all rows are pushed to the grids in one go at the
				// end.
				if( dtable.debug_step_pause == 0 )
				{
					dtable.AssignAllRowsInGrids();
				}
				if( dtable.var_view != null )
				{
					dtable.var_view.Invoke( dtable.var_view.dRefreshTree );
				}
				
				main_form.Invoke( main_form.dBreak );
				DetectTreeEvalSuspend();
				
				main_form.Invoke( main_form.dEvalTraceThreadFinished );
			}
			catch( ExprEvaluationException e )
			{
				main_form.Invoke( main_form.dEvalException, new object[] { e.GetMessage(), e.GetErrPos(), e.GetErrLen() } );
			}
		}
		
		/// <summary>
		/// Toggles the flag, then takes the lock before pulsing, because Monitor.Pulse throws
		/// unless the caller holds the lock. Pulse wakes one waiting thread, and only when the new
		/// state is running.
		/// </summary>
		public void PauseContinue()
		{
			this.Suspended = ! ( this.Suspended );
			lock( this )
			{
				if( !Suspended )
				{
					Monitor.Pulse( this );
				}
			}
		}
	
		/// <summary>
		/// Pre-order search that returns true as soon as any node in the subtree has its breakpoint
		/// flag set. A null subtree returns false.
		/// </summary>
		public bool ContainsBreakNode( ExpNode subtree )
		{
			if( subtree == null )
			{
				return false;
			}
			if( subtree.breakpoint )
			{
				return true;
			}
			return ContainsBreakNode(subtree.left) || ContainsBreakNode(subtree.right);
		}
		
		/// <summary>
		/// Reports whether child is root or lies anywhere below it, compared with Equals. If either
		/// argument is null, the result is false.
		/// </summary>
		public bool CheckScope( ExpNode root, ExpNode child )
		{
			if( root == null || child == null )
			{
				return false;
			}
			if( root.Equals( child ) )
			{
				return true;
			}
			return CheckScope(root.left, child) || CheckScope(root.right, child);
		}
		
		/// <summary>
		/// Collects the names of VARIABLE data nodes that appear in free_vars and does not descend
		/// past a match. A variable that occurs twice is added twice, which changes the counts that
		/// IsSafe compares.
		/// </summary>
		private void ScanVars( ExpNode tree, List<string> free_vars, List<string> scanned_vars )
		{
			if( scanned_vars == null )
			{
				return;
			}
			if( tree.GetNodeType() == ExpNode.NodeType.DATA_TYPE && tree.node_type == DataType.VARIABLE && free_vars.Contains( tree.Sdata ) )
			{
				scanned_vars.Add( tree.Sdata );
				return;
			}
			
			// jinak hledam v synech
			if( tree.left != null )
			{
				ScanVars(tree.left, free_vars, scanned_vars);
			}
			if( tree.right != null )
			{
				ScanVars(tree.right, free_vars, scanned_vars);
			}
		}
		
		/// <summary>
		/// Flattens a chain of ANDs nested on the right. A AND (B AND C) gives [A, B, C], while an
		/// AND nested on the left stays a single entry. A root that is not an AND gives just
		/// [root].
		/// </summary>
		private void MaxConjunction( ExpNode root, List<ExpNode> output )
		{
			if( root == null || output == null )
			{
				return;
			}
			
			if( root.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)root).op == OperationType.AND )
			{
				output.Add( root.left );
				this.MaxConjunction( root.right, output );
			}
			else
			{
				output.Add( root );
			}
		}
		
		/// <summary>
		/// Matches a PREDICATE node whose argument, the right child, names the variable. The
		/// variable is recorded once in checked_vars.
		/// </summary>
		private bool IsPredicate( ExpNode node, string variable, List<string> checked_vars )
		{
			if( node.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)node).op == OperationType.PREDICATE && node.right.Sdata.Equals( variable ) )
			{
				if( !checked_vars.Contains( variable ) )
				{
					checked_vars.Add( variable );
				}
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Handles a comparison where one side is a projection on the variable. If the other side
		/// is a data node, the variable counts as bounded and is recorded. If it is a projection on
		/// an already checked variable, true is returned without recording this variable. If it
		/// projects a different unchecked variable, the pair (variable, other) is added to
		/// dependence and false is returned.
		/// </summary>
		private bool IsComparison( ExpNode node, string variable, List<string> checked_vars, List<KeyValuePair<string, string>> dependence )
		{
			if( node.GetNodeType() == ExpNode.NodeType.OPER_TYPE )
			{
				if( ((OperNode)node).op == OperationType.EQ || ((OperNode)node).op == OperationType.GE || ((OperNode)node).op == OperationType.GT || ((OperNode)node).op == OperationType.LE || ((OperNode)node).op == OperationType.LT || ((OperNode)node).op == OperationType.NE )
				{
					if( node.left.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)node.left).op == OperationType.PROJECTION && node.left.left.Sdata.Equals( variable ) )
					{
						if( node.right.GetNodeType() == ExpNode.NodeType.DATA_TYPE )
						{
							if( !checked_vars.Contains( variable ) )
							{
								checked_vars.Add( variable );
							}
							return true;
						}
						else if( node.right.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)node.right).op == OperationType.PROJECTION )
						{
							if( checked_vars.Contains( node.right.left.Sdata ) )
							{
								return true;
							}
							if( !node.right.left.Sdata.Equals( variable ) )
							{
								dependence.Add( new KeyValuePair<string,string>( variable, node.right.left.Sdata ) );
								return false;
							}
						}
					}
					
					if( node.right.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)node.right).op == OperationType.PROJECTION && node.right.left.Sdata.Equals( variable ) )
					{
						if( node.left.GetNodeType() == ExpNode.NodeType.DATA_TYPE )
						{
							if( !checked_vars.Contains( variable ) )
							{
								checked_vars.Add( variable );
							}
							return true;
						}
						else if( node.left.GetNodeType() == ExpNode.NodeType.OPER_TYPE && ((OperNode)node.left).op == OperationType.PROJECTION )
						{
							if( checked_vars.Contains( node.left.left.Sdata ) )
							{
								return true;
							}
							if( !node.left.left.Sdata.Equals( variable ) )
							{
								dependence.Add( new KeyValuePair<string,string>( variable, node.left.left.Sdata ) );
								return false;
							}
						}
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Every NOT node must itself be one of the top-level conjuncts, compared with Equals. With
		/// no NOT nodes this is true.
		/// </summary>
		private bool CheckNegation( List<ExpNode> c_flas )
		{
			foreach( ExpNode not in negation_nodes )
			{
				bool found = false;
				foreach( ExpNode o in c_flas )
				{
					if( o.Equals( not ) )
					{
						found = true;
						break;
					}
				}
				if( !found )
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// A predicate or comparison on the variable succeeds directly. For AND, OR, LOGEQ, EXISTS
		/// and FOREACH both children are searched, stopping at the first success. Any other node,
		/// NOT included, returns false.
		/// </summary>
		private bool IsComplFormula( ExpNode node, string variable, List<string> checked_vars, List<KeyValuePair<string, string>> dependence )
		{
			if( IsPredicate( node, variable, checked_vars ) || IsComparison( node, variable, checked_vars, dependence ) )
			{
				return true;
			}
			else if( (node.GetNodeType() == ExpNode.NodeType.OPER_TYPE) && (((OperNode)node).op == OperationType.AND || ((OperNode)node).op == OperationType.OR || ((OperNode)node).op == OperationType.LOGEQ || ((OperNode)node).op == OperationType.LOGEQ || ((OperNode)node).op == OperationType.EXISTS || ((OperNode)node).op == OperationType.FOREACH) )
			{
				return IsComplFormula( node.left, variable, checked_vars, dependence ) || IsComplFormula( node.right, variable, checked_vars, dependence );
			}
			return false;
		}
		
		/// <summary>
		/// Applies three checks in turn. Both sides of every OR must mention the same left-side
		/// variables. Every left-side variable must be bounded in some top-level conjunct, either
		/// directly or through a dependence on a bounded variable. Every NOT must be a top-level
		/// conjunct. Any check that fails returns false at once.
		/// </summary>
		private bool IsSafe()
		{
			List<string> checked_vars = new List<string>();
			List<string> scanned_vars = new List<string>();
			foreach( ExpNode or_node in disjunction_nodes )
			{
				checked_vars.Clear();
				scanned_vars.Clear();
				ScanVars( or_node.left, var, checked_vars );
				ScanVars( or_node.right, var, scanned_vars );
				// Counts are compared first, and then each name from the left side is looked up on
				// the right.
				if( scanned_vars.Count != checked_vars.Count )
				{
					return false;
				}
				foreach( string str in checked_vars )
				{
					if( !scanned_vars.Contains( str ) )
					{
						return false;
					}
				}
			}
			List<ExpNode> conjunctions = new List<ExpNode>();
			List<KeyValuePair<string, string>> dependence = new List<KeyValuePair<string, string>>();
			List<string> checked_variables = new List<string>();
			MaxConjunction( root, conjunctions );
			foreach( string str in var )
			{
				foreach( ExpNode conjunction in conjunctions )
				{
					// The first conjunct that bounds this variable is enough, so later conjuncts
					// are not examined for it.
					if( IsComplFormula(conjunction, str, checked_variables, dependence) )
					{
						break;
					}
				}
			}
			// A single pass in the order recorded. With pairs (x, y) then (y, z) and only z
			// bounded, y is added but x is not.
			foreach( KeyValuePair<string, string> dep in dependence )
			{
				if( checked_variables.Contains( dep.Value ) && !checked_variables.Contains( dep.Key ) )
				{
					checked_variables.Add( dep.Key );
				}
			}
			foreach( string str in var )
			{
				if( !checked_variables.Contains( str ) )
				{
					return false;
				}
			}
			if( !CheckNegation( conjunctions ) )
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Query text with newlines removed, set in the constructor.
		/// </summary>
		public string query_string;
		/// <summary>
		/// Backing field for Suspended. DetectTreeEvalSuspend reads it under the lock while it
		/// waits.
		/// </summary>
		public bool suspended = false;
		
		// mod evaulace pokud chceme modifikovat interni stav PRIVARA dat nebo pouze potrebujeme vysledek...
		public enum EvalMode { RUN_MODE, TRACE_MODE };
	}
}
