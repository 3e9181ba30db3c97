/*
 * Evaluates and draws one operator node of an expression tree built over a DomainTable. Evaluate
 * first evaluates the left child. Each case then evaluates the right child, checks that operands
 * are present and have matching types, and stores its result in the node's own Ndata, Sdata or
 * Bdata, with node_type set to NUMBER, STRING, DATE or BOOL. A parent reads these fields only
 * after its children have run. The quantifier cases bind a variable to each of its rows through
 * AssignRow on the shared DomainTable and re-evaluate the right subtree for each row. In trace
 * mode a node with a breakpoint pauses through the main form after computing its value, and
 * DrawBody and Draw render the node with brushes, pens and fonts looked up by name in AppOptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;

using System.Drawing;

namespace PRIVARA
{
    /// <summary>
    /// Operator node: its operands are the inherited left and right children, and its result lands
    /// in whichever inherited value field matches node_type.
    /// </summary>
    public class OperNode : ExpNode
    {
		/// <summary>
		/// Selects the branch taken in Evaluate, and also the background brush and label used when
		/// drawing.
		/// </summary>
		public OperationType op;
		/// <summary>
		/// Label shown only for PREDICATE nodes. It stays empty until a PREDICATE evaluation builds
		/// it as table(variable) from the children's info texts.
		/// </summary>
		public string infotext;

        /// <summary>
        /// pos and len locate the operator in the query text and are passed to the errors this node
        /// reports about itself; input is kept as the node's query. node_type starts as UNDEF and
        /// is set only by Evaluate.
        /// </summary>
        public OperNode(OperationType type, List<KeyValuePair<string, int>> input, ExpTree tree, int pos, int len)
        {
			 op = type;
			 this.query = input;
             node_type = DataType.UNDEF;
             this.tree = tree;
             this.infotext = "";
             text_position = pos;
             text_length = len;
		}
		          
		public override ExpNode.NodeType GetNodeType()
		{
			return ExpNode.NodeType.OPERATION_TYPE;
		}

        /// <summary>
        /// Post-order evaluation: the left child is evaluated first for every operator, then the
        /// right child inside each case. EXISTS and FOREACH are the exception: they re-evaluate the
        /// right subtree once per bound row, with nested set to true and nestlevel raised by one.
        /// Errors carry this node's position unless a specific operand is at fault, in which case
        /// that operand's position and length are used.
        /// </summary>
        public override void Evaluate(DomainTable dtable, bool nested, int nestlevel)
        {
            // row and it are shared by the quantifier branches. row holds the index FindVariable
            // returns for a variable, and it holds the iterator over that variable's values.
            int row;
            // Accumulator for EXISTS and FOREACH. Each branch resets it before its loop: to false
            // for EXISTS and to true for FOREACH.
            bool cont_looping = true;
            IEnumerator it = null;
            // Left is evaluated here for every operator, including EXISTS, FOREACH and PREDICATE,
            // where it names a variable or a table rather than supplying a computed value.
            if (left != null)
            {
                left.Evaluate(dtable, nested, nestlevel);
            }
            switch (op)
            {
                // Reads a column of the row currently bound to a variable. Left holds the variable
                // name and right the column name, and both must be VARIABLE data nodes.
                case OperationType.PROJECTION:
					{
						if (right != null)
						{
							right.Evaluate(dtable, nested, nestlevel);
						}

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "PROJECTION", text_position, text_length);
						}

                        if ((left.GetNodeType() == NodeType.DATA_TYPE) && (right.GetNodeType() == NodeType.DATA_TYPE)
                            && (left.IdenticalType(DataType.VARIABLE)) && (right.IdenticalType(DataType.VARIABLE)))
                        {
                            string var_name = left.Sdata;
                            string col_name = right.Sdata;
                            // An empty domain name means dtable has no active domain for this
                            // variable, which is reported at the left operand.
                            string var_domain_name = dtable.GetActVariableDomain(var_name);

                            if (var_domain_name.CompareTo("") == 0)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "PROJECTION", left.text_position, left.text_length);
                            }
                            
                            DataType type;

                            // GetColumnNo returns the column index within the variable's domain
                            // and reports that column's DataType through type; -1 means the column
                            // was not found, which is reported at the right operand.
                            int col = dtable.GetColumnNo(var_domain_name, col_name, out type);

                            if (col == -1)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "PROJECTION", right.text_position, right.text_length);
                            }

                            // The node takes the column's type, so projecting a NUMBER column
                            // yields a value usable in arithmetic and comparisons with other
                            // NUMBER nodes.
                            node_type = type;

                            // A null row means no value is bound to the variable, for example when
                            // the projection is evaluated outside any quantifier over that
                            // variable.
                            DataRow r = dtable.GetVariableValue(var_name);
                            if (r == null)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, var_name, left.text_position, left.text_length);
                            }
                            // Database nulls are reported instead of converted, so the switch
                            // below is meant to see real column values only.
                            if (r[col].Equals(System.DBNull.Value))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_DB_NULL_VALUE, var_domain_name);
                            }
                            // The stored field depends on the column type: NUMBER and DATE fill
                            // Ndata, STRING fills Sdata.
                            switch (node_type)
                            {
                                case DataType.NUMBER:
                                    {
                                        Ndata = Convert.ToDouble(r[col]);
                                    }
                                    break;

                                case DataType.DATE:
                                    {
                                        // The 64-bit tick count is not converted numerically; its
                                        // bytes are reinterpreted as a double. Equal dates give
                                        // equal Ndata. Ticks are non-negative and below 2^62, so
                                        // the bit pattern is never NaN or infinity, and a larger
                                        // tick count gives a larger double. The numeric
                                        // comparisons further down therefore order dates by time.
                                        Ndata = BitConverter.ToDouble(BitConverter.GetBytes(((DateTime)r[col]).Ticks), 0);
                                    }
                                    break;

                                case DataType.STRING:
                                    {
                                        // The cast needs the column to hold a string value. A
                                        // STRING type reported by GetColumnNo is what selects this
                                        // case.
                                        Sdata = (string)r[col];
                                    }
                                    break;

                                default:
                                        ApplicationErrors.error(ApplicationErrors.ErrorName.E_UNSUPPORTED_DATA_TYPE, text_position, text_length);
                                    break;
                            }
                        }
                        else
                        {
                            // Reached when either operand is not a data node or is not of VARIABLE
                            // type.
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "PROJECTION", text_position, text_length);
                        }
					}
                    break;

                // Both operands must have identical types. Numbers are added and strings
                // concatenated, so "ab" + "cd" gives "abcd"; DATE and BOOL operands fall to the
                // default error.
                case OperationType.PLUS:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }
						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "+", text_position, text_length);
						}
                        
                        // The type match is checked before switching on left.node_type, so each
                        // case can read the right operand's field of the same kind.
                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                                {
                                    Ndata = left.Ndata + right.Ndata;
                                    node_type = DataType.NUMBER;
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Sdata = left.Sdata + right.Sdata;
                                    node_type = DataType.STRING;
                                }
                                break;

                            default:
                                // node_type is set to UNDEF so the node carries no usable type
                                // when the operand type is not supported by +.
                                node_type = DataType.UNDEF;
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "+", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Works as binary subtraction or, when left is null, as unary negation, so only
                // right is required. node_type is set to NUMBER before the operand checks and set
                // back to UNDEF only in the default branches.
                case OperationType.MINUS:
                    if (right != null)
                    {
                        right.Evaluate(dtable, nested, nestlevel);
                    }

                    if (right == null)
					{
						ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "-", text_position, text_length);
					}

					node_type = DataType.NUMBER;

                    // Binary form: both operands must have identical types and be NUMBER, so 10 -
                    // 4 gives 6.
                    if (left != null)
                    {
                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                                {
                                    Ndata = left.Ndata - right.Ndata;
                                }
                                break;

                            default:
                                node_type = DataType.UNDEF;
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "-", left.text_position, left.text_length);
                                break;
                        }
                    }
                    else // left == null
                    {
                        // Unary form with no left child: a right operand of 5 gives -5.
                        switch (right.node_type)
                        {
                            case DataType.NUMBER:
                                {
                                    Ndata = -right.Ndata;
                                }
                                break;

                            default:
                                node_type = DataType.UNDEF;
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "-", right.text_position, right.text_length);
                                break;
                        }
                    }
                    break;

                // Numeric only. Identical types are required, so STRING * STRING passes the type
                // check but reaches the default error.
                case OperationType.MULTI:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "*", text_position, text_length);
						}

						if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                                {
                                    Ndata = left.Ndata * right.Ndata;
                                    node_type = DataType.NUMBER;
                                }
                                break;

                            default:
                                node_type = DataType.UNDEF;
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "*", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Numeric only, and the values are doubles, so 7 / 2 gives 3.5 rather than 3.
                case OperationType.DIV:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "/", text_position, text_length);
						}

						if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                                {
                                    // The divisor is compared with exactly zero and the error is
                                    // reported at the right operand. A tiny divisor such as 1e-300
                                    // passes and gives 1 / 1e-300 = 1e300.
                                    if (right.Ndata == 0)
                                    {
                                        ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_ZERO_DIVISION, right.text_position, right.text_length);
                                    }
                                    Ndata = left.Ndata / right.Ndata;
                                    node_type = DataType.NUMBER;
                                }
                                break;

                            default:
                                node_type = DataType.UNDEF;
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "/", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // The result type is BOOL whatever the operand type. NUMBER and DATE compare
                // Ndata; STRING uses CompareTo, which is culture-sensitive, so equality follows
                // the current culture's string comparison rather than a plain
                // character-by-character match.
                case OperationType.EQ:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "=", text_position, text_length);
						}

						// node_type is set to BOOL before the type checks, so the node reports
						// BOOL even when a type error follows.
						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = (left.Ndata == right.Ndata);
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = (left.Sdata.CompareTo(right.Sdata) == 0);
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "=", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // The negation of the EQ test, with the same type rules. BOOL operands reach the
                // default error here as well.
                case OperationType.NE:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<>", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = !(left.Ndata == right.Ndata);
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = !(left.Sdata.CompareTo(right.Sdata) == 0);
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "<>", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // String ordering uses culture-sensitive CompareTo. For example, "apple" >
                // "Banana" is false here, although by ordinal character codes 'a' (97) sorts after
                // 'B' (66).
                case OperationType.GT:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, ">", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = left.Ndata > right.Ndata;
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = left.Sdata.CompareTo(right.Sdata) > 0;
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, ">", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Like GT, but also true when the Ndata values are equal or CompareTo returns 0.
                case OperationType.GE:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, ">=", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = left.Ndata >= right.Ndata;
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = left.Sdata.CompareTo(right.Sdata) >= 0;
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, ">=", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Less-than under the same rules as GT. For dates, an earlier DateTime has fewer
                // ticks and so gives a smaller Ndata.
                case OperationType.LT:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = left.Ndata < right.Ndata;
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = left.Sdata.CompareTo(right.Sdata) < 0;
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "<", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Like LT, but also true when the values are equal or CompareTo returns 0.
                case OperationType.LE:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "<=", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if (!left.IdenticalType(right))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_CANNOTCONVERT, text_position, text_length);
                        }
                        switch (left.node_type)
                        {
                            case DataType.NUMBER:
                            case DataType.DATE:
                                {
                                    Bdata = left.Ndata <= right.Ndata;
                                }
                                break;

                            case DataType.STRING:
                                {
                                    Bdata = left.Sdata.CompareTo(right.Sdata) <= 0;
                                }
                                break;

                            default:
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "<=", left.text_position, left.text_length);
                                break;
                        }
                    }
                    break;

                // Both children are evaluated before combining, so && here only combines stored
                // results and does not skip evaluating the right subtree when left is false. Each
                // operand must be BOOL, and the type error points at this node rather than at the
                // operand.
                case OperationType.AND:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "AND", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if ((!left.IdenticalType(DataType.BOOL)) || (!right.IdenticalType(DataType.BOOL)))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "AND", text_position, text_length);
                        }
                        Bdata = left.Bdata && right.Bdata;
                    }
                    break;

                // As with AND, both children are evaluated first. The result is true if either
                // stored Bdata is true.
                case OperationType.OR:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "OR", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if ((!left.IdenticalType(DataType.BOOL)) || (!right.IdenticalType(DataType.BOOL)))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "OR", text_position, text_length);
                        }
                        Bdata = left.Bdata || right.Bdata;
                    }
                    break;

                // Logical implication: the result is false only for left true and right false. The
                // other three combinations (false/false, false/true, true/true) give true.
                case OperationType.LOGIMP:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "LOGIMP", text_position, text_length);
						}
                        
                        node_type = DataType.BOOL;

                        if ((!left.IdenticalType(DataType.BOOL)) || (!right.IdenticalType(DataType.BOOL)))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "LOGIMP", text_position, text_length);
                        }

                        if (left.Bdata && !right.Bdata)
                            Bdata = false;
                        else
                            Bdata = true;
                    }
                    break;
                // Logical equivalence: the result is true when both sides carry the same truth
                // value, so false/false gives true and true/false gives false.
                case OperationType.LOGEQ:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }

						if ((left == null) || (right == null))
						{
							ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "LOGEQ", text_position, text_length);
						}

						node_type = DataType.BOOL;

                        if ((!left.IdenticalType(DataType.BOOL)) || (!right.IdenticalType(DataType.BOOL)))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "LOGEQ", text_position, text_length);
                        }

                        if (left.Bdata == right.Bdata)
                            Bdata = true;
                        else
                            Bdata = false;
                    }
                    break;

                // Unary on right. A left child, if present, was still evaluated at the top of
                // Evaluate but plays no part in the result.
                case OperationType.NOT:
                    {
                        if (right != null)
                        {
                            right.Evaluate(dtable, nested, nestlevel);
                        }
                        else
                        {                            
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "NOT", text_position, text_length);
                        }

                        node_type = DataType.BOOL;

                        if (!right.IdenticalType(DataType.BOOL))
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "NOT", text_position, text_length);
                        }
                        Bdata = !right.Bdata;
                    }
                    break;

                // Existential quantifier. Left is a VARIABLE data node naming one variable or an
                // MVARIABLE node listing several; right is the BOOL condition. The result becomes
                // true as soon as one binding makes the condition true.
                case OperationType.EXISTS:
                    if ((left.GetNodeType() != NodeType.DATA_TYPE) || (!left.IdenticalType(DataType.VARIABLE) && !left.IdenticalType(DataType.MVARIABLE)))
                    {
                        ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "EXISTS", text_position, text_length);
                    }

                    if (left.IdenticalType(DataType.VARIABLE))
                    {
                        // FindVariable returns -1 for an unknown variable. Otherwise AssignRow is
                        // called with this index for each value the iterator yields, before the
                        // body is evaluated.
                        row = dtable.FindVariable(left.Sdata);

                        if (row == -1)
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "EXISTS", text_position, text_length);
                        }

                        it = dtable.GetVariableIterator(left.Sdata);

                        // Progress is set up only while progress.Ready is false. A nested
                        // quantifier first calls Inside, the variable's row count goes to NewTable
                        // as the table size, and SetDeepOp registers this node with its nestlevel.
                        if (dtable.progress.Ready == false)
                        {
                            if (nested)
                            {
                                dtable.progress.Inside();
                            }
                            dtable.progress.NewTable(dtable.GetVariableRowCount(left.Sdata));
                            dtable.progress.SetDeepOp(this, nestlevel);
                        }

                        if (it == null)
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, left.Sdata, left.text_position, left.text_length);
                        }

                        node_type = DataType.BOOL;             

                        // Starts false and ORs in each body result, breaking at the first true.
                        // With rows giving false, true, false, the body is evaluated twice and the
                        // result is true. An iterator with no rows leaves the result false.
                        cont_looping = false;
                            while (it.MoveNext())
                            {
                                dtable.AssignRow(row, (DataRow)it.Current);

                                if (right != null)
                                {
                                    // nested is passed as true and nestlevel is raised by one;
                                    // quantifiers inside the body hand both to their own progress
                                    // setup.
                                    right.Evaluate(dtable, true, nestlevel + 1);
                                }

                                if ((left == null) || (right == null))
                                {
                                    ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "EXISTS", text_position, text_length);
                                }

                                // The condition's type is checked on every row, because the body
                                // is re-evaluated against each new binding.
                                if (!right.IdenticalType(DataType.BOOL))
                                {
                                    ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "EXISTS", text_position, text_length);
                                }

                                    cont_looping |= right.Bdata;

                                if (cont_looping == true)
                                {
                                    break;
                                }
                            }

                        Bdata = cont_looping;
                    }
                    else
                    {
                        // Several variables: each name's row index and iterator are collected, in
                        // the same order, in row_arr and it_arr.
                        List<int> row_arr = new List<int>();
                        List<IEnumerator> it_arr = new List<IEnumerator>();
                        // Product of the variables' row counts, used only as the progress table
                        // size. Variables with 3 and 4 rows give 12.
                        int total_count = 1;

                        foreach(string name in ((DataNode)left).Vdata)
                        {
                            row = dtable.FindVariable(name);

                            if (row == -1)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "EXISTS", text_position, text_length);
                            }

                            row_arr.Add(row);

                            total_count *= dtable.GetVariableRowCount(name);

                            it = dtable.GetVariableIterator(name);

                            if (it == null)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, name, text_position, text_length);
                            }

                            it_arr.Add(it);
                        }

                        if (dtable.progress.Ready == false)
                        {
                            if (nested)
                            {
                                dtable.progress.Inside();
                            }
                            dtable.progress.NewTable(total_count);
                            dtable.progress.SetDeepOp(this, nestlevel);
                        }

                        node_type = DataType.BOOL;

                        cont_looping = false;

                        // ExpTree.IterArrayStep receives the iterators, the index of the last one
                        // and the row indexes, and the body is evaluated each time it returns
                        // true. The loop ends when it returns false or at the first true result.
                        while (ExpTree.IterArrayStep(dtable, it_arr, it_arr.Count - 1, row_arr))
                        {
                            if (right != null)
                            {
                                right.Evaluate(dtable, true, nestlevel + 1);
                            }

                            if ((left == null) || (right == null))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "EXISTS", text_position, text_length);
                            }

                            if (!right.IdenticalType(DataType.BOOL))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "EXISTS", text_position, text_length);
                            }

                            cont_looping |= right.Bdata;

                            if (cont_looping == true)
                            {
                                break;
                            }
                        }

                        Bdata = cont_looping;
                    }
                    break;

                // Universal quantifier with the same operand rules as EXISTS. The result is true
                // only if the condition holds for every binding.
                case OperationType.FOREACH:
                    if ((left.GetNodeType() != NodeType.DATA_TYPE) || (!left.IdenticalType(DataType.VARIABLE) && !left.IdenticalType(DataType.MVARIABLE)))
                    {
                        ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "FOREACH", text_position, text_length);
                    }

                    if (left.IdenticalType(DataType.VARIABLE))
                    {
                        row = dtable.FindVariable(left.Sdata);

                        if (row == -1)
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "FOREACH", text_position, text_length);
                        }

                        it = dtable.GetVariableIterator(left.Sdata);

                        if (dtable.progress.Ready == false)
                        {
                            if (nested)
                            {
                                dtable.progress.Inside();
                            }
                            dtable.progress.NewTable(dtable.GetVariableRowCount(left.Sdata));
                            dtable.progress.SetDeepOp(this, nestlevel);
                        }

                        if (it == null)
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, left.Sdata, left.text_position, left.text_length);
                        }

                        node_type = DataType.BOOL;

                        // Starts true and ANDs in each result, breaking at the first false. Rows
                        // giving true, false, true stop after two evaluations with the result
                        // false. An iterator with no rows leaves the result true.
                        cont_looping = true;
                        while (it.MoveNext())
                        {
                            dtable.AssignRow(row, (DataRow)it.Current);

                            if (right != null)
                            {
                                right.Evaluate(dtable, true, nestlevel + 1);
                            }

                            if ((left == null) || (right == null))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "FOREACH", text_position, text_length);
                            }

                            if (!right.IdenticalType(DataType.BOOL))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "FOREACH", text_position, text_length);
                            }

                            cont_looping &= right.Bdata;

                            if (cont_looping == false)
                            {
                                break;
                            }
                        }

                        Bdata = cont_looping;
                    }
                    else
                    {
                        List<int> row_arr = new List<int>();
                        List<IEnumerator> it_arr = new List<IEnumerator>();
                        int total_count = 1;

                        foreach(string name in ((DataNode)left).Vdata)
                        {
                            row = dtable.FindVariable(name);

                            if (row == -1)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND, "FOREACH", text_position, text_length);
                            }

                            row_arr.Add(row);

                            total_count *= dtable.GetVariableRowCount(name);

                            it = dtable.GetVariableIterator(name);

                            if (it == null)
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_VARIABLE_VALUE_NOTASSIGNED, name, text_position, text_length);
                            }

                            it_arr.Add(it);
                        }

                        if (dtable.progress.Ready == false)
                        {
                            if (nested)
                            {
                                dtable.progress.Inside();
                            }
                            dtable.progress.NewTable(total_count);
                            dtable.progress.SetDeepOp(this, nestlevel);
                        }

                        node_type = DataType.BOOL;

                        // This loop has no early exit, unlike the single-variable branch, so every
                        // step is evaluated even after a false result. The AND still yields false
                        // if any step was false.
                        cont_looping = true;

                        while (ExpTree.IterArrayStep(dtable, it_arr, it_arr.Count - 1, row_arr))
                        {
                            if (right != null)
                            {
                                right.Evaluate(dtable, true, nestlevel + 1);
                            }

                            if ((left == null) || (right == null))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_OPERAND_MISSING, "FOREACH", text_position, text_length);
                            }

                            if (!right.IdenticalType(DataType.BOOL))
                            {
                                ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_OPERAND_TYPE, "FOREACH", text_position, text_length);
                            }

                            cont_looping &= right.Bdata;
                        }

                        Bdata = cont_looping;
                    }
                    break;

                // Membership test: left.Sdata names a table fetched with GetDTable, and
                // right.Sdata names a variable whose bound row is looked up. An unbound variable
                // gives false instead of an error, unlike PROJECTION.
                case OperationType.PREDICATE:
                    node_type = DataType.BOOL;
					if (right != null)
					{
						right.Evaluate(dtable, nested, nestlevel);
					}
                    // infotext is rebuilt on every evaluation and is what DrawBody shows for
                    // PREDICATE nodes. Info texts T and x, for example, give T(x).
                    infotext = left.GetInfoText() + "(" + right.GetInfoText() + ")";

                    DataTable dt = dtable.GetDTable(left.Sdata);

                    DataRow row_data = dtable.GetVariableValue(right.Sdata);
                    if (row_data == null)
                    {
                        Bdata = false;
                    }
                    else
                    {
                        try
                        {
                            // DataRowCollection.Contains with an object array matches those values
                            // against the table's primary key, and here every column of the bound
                            // row is passed. It throws if the table has no primary key or the key
                            // length differs from the number of items; the catch reports that as
                            // an unknown evaluation error.
                            Bdata = dt.Rows.Contains(row_data.ItemArray);
                        }
                        catch (Exception)
                        {
                            ApplicationErrors.error(ApplicationErrors.ErrorName.E_UNKNOWN_EVALUATION_ERROR);
                        }
                    }                    
                    break;
            }
            // Runs after the node's value is computed, so a paused node already holds its result.
            // When debug_step_pause is 0, all rows are first pushed to the grids. Then the
            // variable view is refreshed, the tree is marked suspended, and the main form is told
            // to break at this node.
            if ((dtable.EvalMode == ExpTree.EvalMode.TRACE_MODE) && breakpoint)
            {
                break_active = true;
                if (dtable.debug_step_pause == 0)
                    dtable.AssignAllRowsInGrids();
                if (dtable.var_view != null)
                    dtable.var_view.Invoke(dtable.var_view.dRefreshTree);
                tree.Suspended = true;
                tree.main_form.Invoke(tree.main_form.dBreakAtNode, new Object[] { this });

                // break_active stays true until DetectTreeEvalSuspend returns, so DrawBody draws
                // the active breakpoint image in between. It is cleared before the final redraw so
                // that the inactive image is drawn.
                DetectTreeEvalSuspend();
                break_active = false;
                tree.main_form.Invoke(tree.main_form.dDrawNode, new Object[] { this });
            }
        }

        /// <summary>
        /// The operator's symbol text from Parser.OperTypeToChar. PREDICATE nodes draw infotext
        /// instead when rendered.
        /// </summary>
        public override string GetInfoText()
        {
            return Parser.OperTypeToChar(op);
        }
        
        /// <summary>
        /// The background brush depends on the operator group: +, -, * and / share the math
        /// brushes, PREDICATE has its own, and every other operator uses the ONode brushes, each
        /// group with a selected variant.
        /// </summary>
        public override void DrawBody(Graphics g, AppOptions gprops, bool selected)
        {
            // A rounded rectangle sized to the node supplies both the fill and, through GetBRect,
            // the bounds for the text.
            RoundedRectangle rrec = new RoundedRectangle(Width, Height);
            if (selected)
            {
                if ((op == OperationType.PLUS) || (op == OperationType.MINUS) || (op == OperationType.MULTI) || (op == OperationType.DIV))
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["Math oper back selected"]);
                else if (op == OperationType.PREDICATE)
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["Predicate oper back selected"]);
                else
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["ONode back selected"]);
            }
            else
            {
                if ((op == OperationType.PLUS) || (op == OperationType.MINUS) || (op == OperationType.MULTI) || (op == OperationType.DIV))
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["Math oper back"]);
                else if (op == OperationType.PREDICATE)
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["Predicate oper back"]);
                else
                    rrec.Fill(g, X, Y, (SolidBrush)gprops.brushes["ONode back"]);
            }

            // The breakpoint image is drawn unscaled with its top-left corner 10 pixels in from
            // the node's bottom-right corner. If the active image is missing, the inactive one is
            // drawn instead; if that is missing too, nothing is drawn.
            if (breakpoint)
            {
                if (break_active && gprops.ActiveBreak != null)
                    g.DrawImageUnscaled(gprops.ActiveBreak, X + Width - 10, Y + Height - 10);
                else
                 if (gprops.InactiveBreak != null)
                    g.DrawImageUnscaled(gprops.InactiveBreak, X + Width - 10, Y + Height - 10);
            }
			// LineLimit keeps only whole lines that fit the rectangle, and the text is centred
			// both horizontally and vertically within the rounded rectangle's bounds.
			StringFormat sf
				= new StringFormat(StringFormatFlags.LineLimit);
			sf.Alignment = StringAlignment.Center;
			sf.LineAlignment = StringAlignment.Center;
            // PREDICATE nodes show the table(variable) label built in Evaluate, which is empty
            // before the first evaluation.
            if (op == OperationType.PREDICATE)
            {
                g.DrawString(infotext, (Font)gprops.pens["Data node info font"], (SolidBrush)gprops.brushes["Black"], rrec.GetBRect(X, Y), sf);
            }
            else
            {
                g.DrawString(this.GetInfoText(), (Font)gprops.pens["Symbol font"],
                    (SolidBrush)gprops.brushes["Black"],
                    rrec.GetBRect(X, Y), sf);
            }
        }

        /// <summary>
        /// Children are drawn before the body, so connection lines and subtrees lie beneath this
        /// node's body. onlybody suppresses the lines but still recurses into the visible children.
        /// </summary>
        public override void Draw(Graphics g, AppOptions gprops, bool onlybody)
        {
            if (left != null && left_visible)
            {
                if (!onlybody)
                {
                    // Each line runs from this node's x_pos, y_pos to the child's own x_pos,
                    // y_pos.
                    g.DrawLine((Pen)gprops.pens["Node connection"], x_pos, y_pos, left.x_pos, left.y_pos);
                }
                left.Draw(g, gprops, onlybody);
            }
            if (right != null && right_visible)
            {
                if (!onlybody)
                {
                    g.DrawLine((Pen)gprops.pens["Node connection"], x_pos, y_pos, right.x_pos, right.y_pos);
                }
                right.Draw(g, gprops, onlybody);
            }


            DrawBody(g, gprops, selected);


            // If either child is hidden, a "..." marker is drawn in a band 10 pixels high and as
            // wide as the node, starting halfheight below y_pos.
            if (!left_visible || !right_visible)
            {
                StringFormat sf
                    = new StringFormat(StringFormatFlags.LineLimit);
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString("...", (Font)gprops.pens["Big font"],
                (Brush)gprops.brushes["Black"], new Rectangle(X, y_pos + halfheight, Width, 10), sf);
            }
        }
    }
}
