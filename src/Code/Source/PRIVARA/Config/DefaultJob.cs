/*
 * Defines four jobs that each load their settings from one XML element, write them back with
 * XMLBuilder, and run against PRIVARAGlobalSettings.PrimaryDatabase. Run reports the outcome
 * through Message and an integer code, where 0 means success. JobTransaction holds JobSQL children
 * and runs them inside a single transaction. JobOptimizeDB calls the database's Optimization.
 * JobTradeFallback copies one system's trade rows from the latest earlier date onto the reference
 * date.
 */
namespace PRIVARA.Jobs {
	using PRIVARA.Core;
	using PRIVARA.Databases;
	using System;
	using System.Xml;
	using System.Collections.Generic;
	using PRIVARA.Config;
	using PRIVARA.Properties;

	/// <summary>
	/// Runs its SQL children in one transaction, so either all of their statements stay or none do.
	/// </summary>
	internal class JobTransaction : AbstractJob {
		private readonly List<JobSQL> sqlList;
		#region Constructor
		public JobTransaction() {
			sqlList = new List<JobSQL>();
		}
		#endregion
		#region Serialization
		public override void FromXML(XmlElement element) {
			if(element.Name!="Transaction") {
				throw new XmlException("Transaction expected in XML");
			}
			// GetElementsByTagName returns every descendant SQL element, not only direct children,
			// in document order. FromXML adds to sqlList without clearing it first.
			foreach(XmlElement e in element.GetElementsByTagName("SQL")) {
				JobSQL sql=new JobSQL();
				sql.FromXML(e);
				sqlList.Add(sql);
			}
		}
		#endregion
		#region Parameter
		#endregion
		#region Execution
		public override int Run() {
			try {
				Message=null;
				// The transaction begins before any child runs. The first child whose code
				// JobRun.IsErrorCode flags triggers a rollback of every earlier statement, and
				// that child's code and message are passed on. Later children are skipped.
				PRIVARAGlobalSettings.PrimaryDatabase.BeginTransaction();
				foreach(JobSQL item in sqlList) {
					int code=item.Run();
					if(JobRun.IsErrorCode(code)) {
						PRIVARAGlobalSettings.PrimaryDatabase.Rollback();
						Message=item.Message;
						return code;
					}
				}
				PRIVARAGlobalSettings.PrimaryDatabase.Commit();
				return 0;
			} catch(Exception e) {
				// An exception thrown inside the transaction also rolls it back, and it is
				// reported as code 1.
				PRIVARAGlobalSettings.PrimaryDatabase.Rollback();
				Message=e.Message;
				return 1;
			}
		}
		#endregion
		#region Output
		public override void ToXML(XMLBuilder xmlBuilder) {
			xmlBuilder.WriteStartTag("Transaction");
			foreach(JobSQL item in sqlList) {
				item.ToXML(xmlBuilder);
			}
			xmlBuilder.WriteCloseTag();
		}
		#endregion
	}

	internal class JobSQL : AbstractJob {
		private string sql;
		private string comment;
		#region Constructor
		public JobSQL() {
		}
		#endregion
		#region Serialization
		public override void FromXML(XmlElement element) {
			if(element.Name!="SQL") {
				throw new XmlException("SQL expected in XML");
			}
			// The comment attribute is optional. It stays null when absent, and ToXML then leaves
			// it out.
			comment=element.Attributes.GetNamedItem("comment")?.Value;
			sql=element.InnerText.Trim();
		}
		#endregion
		#region Parameter
		#endregion
		#region Execution
		public override int Run() {
			try {
				Message=null;
				// Executes the trimmed text as a single non-query command and does not begin a
				// transaction of its own. Any failure is both stored in Message and shown together
				// with the statement text, and the code is 1.
				using(Command command=PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql)) {
					command.ExecuteNonQuery();
				}
				return 0;
			} catch(Exception e) {
				Message=e.Message;
				PRIVARAApplication.Message(e.Message+" in "+Environment.NewLine+sql);
				return 1;
			}
		}
		#endregion
		#region Output
		public override void ToXML(XMLBuilder xmlBuilder) {
			if(string.IsNullOrEmpty(comment)) {
				xmlBuilder.WriteStartTag("SQL");
			} else {
				xmlBuilder.WriteStartTag("SQL","comment",comment);
			}
			xmlBuilder.WriteContent(sql);
			xmlBuilder.WriteCloseTag();
		}
		#endregion
	}

	internal class JobOptimizeDB : AbstractJob {
		private bool housekeeping;
		#region Constructor
		public JobOptimizeDB() {
			housekeeping=false;
		}
		#endregion
		#region Serialization
		public override void FromXML(XmlElement element) {
			if(element.Name!="OptimizeDB") {
				throw new XmlException("OptimizeDB expected in XML");
			}
			if(element.HasAttribute("housekeeping")) {
				// bool.Parse accepts only True or False, in any case. Any other text throws out of
				// FromXML; a missing attribute means false.
				housekeeping=bool.Parse(element.GetAttribute("housekeeping"));
			} else {
				housekeeping=false;
			}
		}
		#endregion
		#region Parameter
		#endregion
		#region Execution
		public override int Run() {
			try {
				Message=null;
				PRIVARAGlobalSettings.PrimaryDatabase.Optimization();
				if(housekeeping) {
					Housekeeping(PRIVARAGlobalSettings.PrimaryDatabase);
				}
				return 0;
			} catch(Exception e) {
				Message=e.Message;
				// A failure in optimization or housekeeping is reported as code 32, not 1.
				return 32;
			}
		}
		private static void Housekeeping(Database db) {
		}
		#endregion
		#region Output
		public override void ToXML(XMLBuilder xmlBuilder) {
			if(housekeeping) {
				// The attribute is written only when set, because reading it back without it gives
				// false anyway.
				xmlBuilder.WriteEmptyTag("OptimizeDB","housekeeping","True");
			} else {
				xmlBuilder.WriteEmptyTag("OptimizeDB");
			}
		}
		#endregion
	}

	/// <summary>
	/// For one source system, replaces the trades on the reference date with a copy of that
	/// system's trades from its latest earlier date.
	/// </summary>
	internal class JobTradeFallback : AbstractJob {
		private const string XMLElementName="TradeFallback";
		private string systemId;
		private string comment;

		#region Constructor
		internal JobTradeFallback() {
		}
		#endregion
		#region Output
		public override void ToXML(XMLBuilder xmlBuilder) {
			if(string.IsNullOrEmpty(comment)) {
				xmlBuilder.WriteEmptyTag(XMLElementName,"system",systemId);
			} else {
				xmlBuilder.WriteEmptyTag(XMLElementName,"system",systemId,"comment",comment);
			}
		}
		#endregion
		#region Serialization
		public override void FromXML(XmlElement element) {
			// GetAttribute returns an empty string for a missing attribute, so an absent system is
			// caught by the check at the start of Run.
			systemId=element.GetAttribute("system");
			comment=element.GetAttribute("comment");
		}
		#endregion
		#region Execution
		public override int Run() {
			// inTransaction records whether a rollback is needed when an exception reaches the
			// catch.
			int ret=0;
			bool inTransaction=false;
			Core.Date reference=PRIVARAGlobalSettings.ReferenceDate;
			Core.Date previous=new Core.Date();
			Database db=PRIVARAGlobalSettings.PrimaryDatabase;
			try {
				Message=string.Empty;
				// Code 2 means no system id; code 3 means no earlier data; code 1 means an
				// exception.
				if(string.IsNullOrEmpty(systemId)) {
					Message="No system id provided for trade fallback!";
					return 2;
				}
				// Finds the latest trade date strictly before the reference date among trades
				// whose PRIVARA_ID is mapped to this system in BUS_TRADE_ID.
				using(Command command=db.CreateCommand(
					@"
					SELECT MAX(T.DATE) FROM BUS_TRADE T
					INNER JOIN BUS_TRADE_ID I on I.PRIVARA_ID=T.PRIVARA_ID
					where T.DATE < @D and SYSTEM_ID=@S
					")) {
					command.CreateAndAddParameter(ContentType.Date,"@D").Set(reference);
					command.CreateAndAddParameter(ContentType.Text,"@S").Set(systemId);
					using(DataReader reader=command.ExecuteReader()) {
						if(reader.Read()) {
							previous=reader.GetDate(0);
						}
						reader.Close();
						command.Close();
						// MAX over no matching rows gives NULL, so previous stays null and the job
						// stops with code 3 before anything is changed.
						if(previous.IsNull) {
							Message="No prevoious data found for system id "+systemId;
							return 3;
						} else {
							// On success, Message keeps this note about which date was used.
							Message=string.Format(PRIVARARes.FallbackDateSystem,previous.ToString("dd.MM.yyyy"),systemId);
						}
						// Deleting the reference-date rows first means that running the job again
						// for the same date replaces the rows instead of duplicating them.
						using(Command before=db.CreateCommand(
							@"
					DELETE FROM BUS_TRADE 
					WHERE DATE=@D AND PRIVARA_ID in (SELECT PRIVARA_ID FROM BUS_TRADE_ID WHERE SYSTEM_ID = @S)
					")) {
							before.CreateAndAddParameter(ContentType.Date,"@D").Set(reference);
							before.CreateAndAddParameter(ContentType.Text,"@S").Set(systemId);
							// The transaction starts only after the read-only lookup. It covers
							// the delete and the copy, so the old rows are never lost without the
							// new ones being written.
							PRIVARAGlobalSettings.PrimaryDatabase.BeginTransaction();
							inTransaction=true;
							before.ExecuteNonQuery();
							before.Close();
							// Copies every column except DATE, which is replaced by the reference
							// date. Example: if the reference date is 10.03 and the latest earlier
							// date is 07.03, the system's 07.03 rows reappear dated 10.03.
							using(Command copy=db.CreateCommand(
								@"
					INSERT INTO BUS_TRADE (PRIVARA_ID, DATE, TRADE_TYPE, TRADE_DETAIL_ID, DRILLDOWN, DD_ID)
					SELECT PRIVARA_ID, @D, TRADE_TYPE, TRADE_DETAIL_ID, DRILLDOWN, DD_ID
					FROM BUS_TRADE
					WHERE DATE=@P AND PRIVARA_ID in (SELECT PRIVARA_ID FROM BUS_TRADE_ID WHERE SYSTEM_ID = @S)
					")) {
								copy.CreateAndAddParameter(ContentType.Date,"@D").Set(reference);
								copy.CreateAndAddParameter(ContentType.Date,"@P").Set(previous);
								copy.CreateAndAddParameter(ContentType.Text,"@S").Set(systemId);
								copy.ExecuteNonQuery();
								copy.Close();
								PRIVARAGlobalSettings.PrimaryDatabase.Commit();
								inTransaction=false;
							}
						}
					}
				}
			} catch(Exception e) {
				if(inTransaction) {
					PRIVARAGlobalSettings.PrimaryDatabase.Rollback();
				}
				// The error text is appended, so any fallback note already in Message stays in
				// front of it.
				Message+=e.Message+Environment.NewLine;
				ret=1;
			}
			return ret;
		}
		#endregion
	}
}
