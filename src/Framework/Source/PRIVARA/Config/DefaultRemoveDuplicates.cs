/*
 * Finds rows of a table that share the same values in the configured key columns, then either
 * reports them, keeps one row per key, or merges them into one row using per-column aggregations.
 * Run first checks that there are keys, then GetDuplicateKeys lists every key tuple that occurs
 * more than once. Remove and Merge then work inside one transaction. For each tuple they select
 * its rows with GetSelectSQL, build the row to keep and delete all matches with GetDeleteSQL. At
 * the end they write every kept row and commit. The order of keys ties together the SQL column
 * lists, the @K parameters and the tuple arrays.
 */
namespace PRIVARA.Jobs {
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Text;
	using PRIVARA.Core;
	using PRIVARA.Databases;
	using PRIVARA.Config;

	internal class JobRemoveDuplicates : AbstractJob {
		/// <summary>
		/// Clear sets Error, which only reports duplicates and changes nothing.
		/// </summary>
		private enum ActionEnum {
			Error,
			Remove,
			Merge
		}

		private readonly KeyContainer keys;
		/// <summary>
		/// Gives the aggregation that Merge uses for a column, such as a sum.
		/// </summary>
		private readonly IndexedList<Key,IAggregation> numericalColumns;
		private ActionEnum action;
		private string table;

		#region Constructor
		public JobRemoveDuplicates() {
			keys=new KeyContainer();
			numericalColumns=new IndexedList<Key,IAggregation>();
			Clear();
		}

		private void Clear() {
			keys.Clear();
			numericalColumns.Clear();
			action=ActionEnum.Error;
			table=null;
		}

		#endregion
		#region Serialization
		public override void FromXML(XmlElement element) {
			Clear();
			table=element.GetAttribute("table");
			// The action attribute is parsed through Parser.ParseEnum into Error, Remove or Merge.
			action=Parser.ParseEnum<ActionEnum>(element.GetAttribute("action"));
			foreach(XmlElement e in element.GetElementsByTagName("KeyColumn")) {
				Key key=Key.New(e.GetAttribute("name"));
				// A repeated key column is reported and skipped, and loading continues.
				if(!keys.Add(key)) {
					PRIVARAApplication.Message(string.Format(Properties.PRIVARARes.ErrorDuplicateColumn,key.ToString()));
				}
			}
			foreach(XmlElement e in element.GetElementsByTagName("NumericalColumn")) {
				string name=e.GetAttribute("name");
				if(!numericalColumns.Add(Key.New(name),AggregationFactory.Create(e.GetAttribute("agg")))) {
					PRIVARAApplication.Message(string.Format(Properties.PRIVARARes.ErrorDuplicateColumn,name));
				}
			}
		}

		#endregion
		#region Output
		public override void ToXML(XMLBuilder xmlBuilder) {
			xmlBuilder.WriteStartTag("RemoveDuplicates","table",table,"action",action.ToString());
			foreach(Key key in keys) {
				xmlBuilder.WriteEmptyTag("KeyColumn","name",key.ToString());
			}
			foreach(KeyValuePair<Core.Key,IAggregation> pair in numericalColumns) {
				xmlBuilder.WriteEmptyTag("NumericalColumn","name",pair.Key.ToString(),"agg",pair.Value.ToString());
			}
			xmlBuilder.WriteCloseTag();
		}

		#endregion
		#region Execution
		public override int Run() {
			try {
				Message=null;
				Database db=PRIVARAGlobalSettings.PrimaryDatabase;
				// The codes are 3 for no keys, 0 when there are no duplicates or the action
				// succeeded, 1 for the Error action or a failed action, and 2 for an exception.
				if(keys.Count==0) {
					Message="No key specified to remove duplicates!";
					return 3;
				}
				List<object[]> duplicateKeyList=GetDuplicateKeys(db);
				if(duplicateKeyList==null || duplicateKeyList.Count==0) {
					// no duplicates in DB
					return 0;
				}
				switch(action) {
				case ActionEnum.Error:
					// The count is of duplicated key tuples, not rows. Two keys each appearing
					// three times give "2 duplicate values".
					Message=duplicateKeyList.Count+" duplicate values in "+table;
					return 1;
				case ActionEnum.Remove:
					if(Remove(db,duplicateKeyList)) {
						return 0;
					}
					// This message replaces the exception text that Remove had put into Message.
					Message="Could not remove duplicate values from "+table;
					return 1;
				case ActionEnum.Merge:
					if(Merge(db,duplicateKeyList)) {
						return 0;
					}
					Message="Could not merge the duplicate values from "+table;
					return 1;
				default:
					throw new SwitchException(typeof(ActionEnum),action.ToString());
				}
			} catch(Exception e) {
				Message=e.Message;
				return 2;
			}
		}

		private List<object[]> GetDuplicateKeys(Database db) {
			List<object[]> list=new List<object[]>();
			StringBuilder sql=new StringBuilder();
			sql.Append("SELECT ");
			foreach(Key key in keys) {
				sql.Append('[').Append(key).Append(']').Append(',');
			}
			// Dropping the trailing comma. With keys A and B the statement becomes SELECT [A],[B]
			// FROM T GROUP BY [A],[B] HAVING COUNT(*)>1.
			sql.Length--;
			sql.Append(" FROM ").Append(table).Append(' ');
			sql.Append(" GROUP BY ");
			foreach(Key key in keys) {
				sql.Append('[').Append(key).Append(']').Append(',');
			}
			sql.Length--;
			sql.Append(" HAVING COUNT(*)>1 ");
			using(Command command=db.CreateCommand(sql.ToString())) {
				using(DataReader reader=command.ExecuteReader()) {
					// Values are read in key order, so position i of each tuple feeds parameter
					// @Ki.
					int count=keys.Count;
					while(reader.Read()) {
						object[] key=new object[count];
						for(int i=0; i<count; i++) {
							key[i]=reader.Get(i);
						}
						list.Add(key);
					}
					return list;
				}
			}
		}

		private bool Remove(Database db,List<object[]> duplicateKeyList) {
			bool ret=true;
			try {
				db.BeginTransaction();
				List<object[]> rowsToKeep=new List<object[]>(duplicateKeyList.Count);
				TableConfiguration tableConfig=db.GetTableConfiguration(table);
				using(Command select=db.CreateCommand(GetSelectSQL(tableConfig))) {
					using(Command delete=db.CreateCommand(GetDeleteSQL())) {
						// The same Parameter objects are added to both the select and the delete,
						// so setting a value once binds both statements.
						Parameter[] keyParam=new Parameter[keys.Count];
						int index=0;
						foreach(Key key in keys) {
							keyParam[index]=select.CreateAndAddParameter(tableConfig.GetColumnDefinition(key).ContentType,"@K"+index.ToString());
							delete.AddParameter(keyParam[index]);
							index++;
						}
						// for each duplicate row
						foreach(object[] duplicateKey in duplicateKeyList) {
							for(index=0; index<keyParam.Length; index++) {
								keyParam[index].SetObject(duplicateKey[index]);
							}
							using(DataReader reader=select.ExecuteReader()) {
								// Only the first row returned is kept. With no ORDER BY, which of
								// the duplicates survives depends on the database.
								if(reader.Read()) {
									// one row with that key, keep it
									object[] row=new object[tableConfig.ColumnCount];
									// Column positions follow tableConfig, matching the column
									// list built by GetSelectSQL.
									for(index=0; index<tableConfig.ColumnCount; index++) {
										row[index]=reader.Get(index);
									}
									rowsToKeep.Add(row);
								}
								// all rows with that key, delete
								delete.ExecuteNonQuery();
							}
						}
						// insert rows to keep
						db.WriteIntoTable(rowsToKeep,tableConfig,true);
						// commit
						db.Commit();
						// done
					}
				}
			} catch(Exception e) {
				// A rollback undoes every delete made so far, so the table is left unchanged on
				// failure.
				db.Rollback();
				Message=e.Message;
				ret=false;
			}
			return ret;
		}

		private bool Merge(Database db,List<object[]> duplicateKeyList) {
			bool ret=true;
			try {
				db.BeginTransaction();
				TableConfiguration tableConfig=db.GetTableConfiguration(table);
				List<object[]> rowsToKeep=new List<object[]>(duplicateKeyList.Count);
				using(Command select=db.CreateCommand(GetSelectSQL(tableConfig))) {
					using(Command delete=db.CreateCommand(GetDeleteSQL())) {
						// initialize the parameters in the command
						Parameter[] keyParam=new Parameter[keys.Count];
						int index=0;
						foreach(Key key in keys) {
							keyParam[index]=select.CreateAndAddParameter(tableConfig.GetColumnDefinition(key).ContentType,"@K"+index.ToString());
							delete.AddParameter(keyParam[index]);
							index++;
						}
						// initialize the aggregations
						IAggregation[] agg=new IAggregation[tableConfig.ColumnCount];
						index=0;
						foreach(ColumnDefinition column in tableConfig.Columns) {
							// Dictionary columns are always merged as dictionaries, even when they
							// are key columns. Other key columns and unconfigured columns use
							// AggregationUnique.
							if(column.ContentType==ContentType.Dictionary) {
								agg[index]=new AggregationDictionary();
							} else if(keys.Contains(column.ColumnID)) {
								agg[index]=new AggregationUnique();
							} else if(numericalColumns.TryGetValue(column.ColumnID,out IAggregation algo)) {
								// The configured instance is reused for every tuple and is reset
								// by the Clear call before each group.
								agg[index]=algo;
							} else {
								agg[index]=new AggregationUnique();
							}
							index++;
						}
						// for each duplicate row
						foreach(object[] duplicateKey in duplicateKeyList) {
							// set the parameter values from key of duplicate row
							for(index=0; index<keyParam.Length; index++) {
								keyParam[index].SetObject(duplicateKey[index]);
							}
							// reader all rows for this key
							using(DataReader reader=select.ExecuteReader()) {
								// clear the aggregation algorithms
								for(index=0; index<agg.Length; index++) {
									agg[index].Clear();
								}
								object[] rowToKeep=new object[tableConfig.ColumnCount];
								while(reader.Read()) {
									// aggregate values for each row
									for(index=0; index<agg.Length; index++) {
										// Each raw value is wrapped with its column's content
										// type, so the aggregation sees typed content.
										agg[index].Add(ContentFactory.Create(reader.Get(index),tableConfig.GetColumnDefinition(index).ContentType));
									}
								}
								// pick the value after aggregation for the merged row
								for(index=0; index<agg.Length; index++) {
									// Aggregate results are unwrapped into plain values for
									// WriteIntoTable. A null result or null content leaves the
									// slot null, and unrecognised content types are stored as the
									// IContent object itself.
									IContent content=agg[index].Result;
									if(content!=null) {
										if(!content.IsNull) {
											if(content is UniqueString uniqueString) {
												rowToKeep[index]=uniqueString.ToString();
											}else if(content is DrillDownDictionary dictionary) {
												rowToKeep[index]=dictionary.ToString();
											} else if(content is ContentBoolean boolean) {
												rowToKeep[index]=boolean.Value;
											} else if(content is ContentLong int64) {
												rowToKeep[index]=int64.Value;
											} else if(content is ContentInt int32) {
												rowToKeep[index]=int32.Value;
											} else if(content is ContentDouble real) {
												rowToKeep[index]=real.Value;
											} else {
												rowToKeep[index]=agg[index].Result;
											}
										}
									} else {
										rowToKeep[index]=agg[index].Result; // null
									}
								}
								// keep the row
								rowsToKeep.Add(rowToKeep);
								// delete all rows with that key
								delete.ExecuteNonQuery();
							}
						}
						// write the rows to keep
						db.WriteIntoTable(rowsToKeep,tableConfig,true);
						// commit
						db.Commit();
						// done
					}
				}
			} catch(Exception e) {
				db.Rollback();
				Message=e.Message;
				ret=false;
			}
			return ret;
		}

		private string GetDeleteSQL() {
			StringBuilder sql=new StringBuilder();
			int colIndex=0;
			sql.Append("DELETE FROM ").Append(table).Append(" WHERE ");
			foreach(Key key in keys) {
				// Each key column is matched null-safely, because = alone never matches NULL in
				// SQL. With keys A and B the clause reads ([A]=@K0 OR ([A] IS NULL AND @K0 IS
				// NULL)) AND ([B]=@K1 OR …). Removing five characters drops the final " AND ".
				sql.Append("([").Append(key).Append("]=@K").Append(colIndex).Append(" OR ([").Append(key).Append("] IS NULL AND @K").Append(colIndex).Append(" IS NULL)) AND ");
				colIndex++;
			}
			sql.Length-=5;
			return sql.ToString();
		}

		/// <summary>
		/// Lists every configured column in tableConfig order, so reader index i matches column
		/// definition i in Remove and Merge. The WHERE clause is built the same way as in
		/// GetDeleteSQL, so both statements see the same rows.
		/// </summary>
		private string GetSelectSQL(TableConfiguration tableConfig) {
			int colIndex=0;
			StringBuilder sql=new StringBuilder();
			sql.Append("SELECT ");
			foreach(ColumnDefinition col in tableConfig.Columns) {
				sql.Append('[').Append(col.ColumnID).Append(']').Append(',');
			}
			sql.Length--;
			sql.Append(" FROM ").Append(table).Append(" WHERE ");
			foreach(Key key in keys) {
				sql.Append("([").Append(key).Append("]=@K").Append(colIndex).Append(" OR ([").Append(key).Append("] IS NULL AND @K").Append(colIndex).Append(" IS NULL)) AND ");
				colIndex++;
			}
			sql.Length-=5;
			return sql.ToString();
		}
		#endregion
	}
}
