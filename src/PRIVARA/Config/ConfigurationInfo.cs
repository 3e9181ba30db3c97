using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using Image = System.Drawing.Image;
using Icon = PRIVARA.PRIVARAForms.Icon;

namespace PRIVARA.Config
{
	/// <summary>
	/// ConfigurationInfo wraps a one-line entry in a configuration DB table.
	/// It can either represent a current or a non-current configuration version (when filtering DB content for valid date)
	/// </summary>
	internal sealed class ConfigurationInfo : IComparable<ConfigurationInfo>, IFilterFlag
	{
		public int FilterFlagValue { get; set; }

		public DocumentTypeEnum DocType { get; set; }
		public string Name { get; set; }
		public Date ValidFrom { get; set; }
		public string XML { get; set; }
		public DateTime DateTime1 { get; set; }
		public string UserName1 { get; set; }
		public DateTime DateTime2 { get; set; }
		public string UserName2 { get; set; }
		public long HashValue { get; private set; }

		public bool HashOK { get; private set; }

		public bool IsCurrentVersion { get; private set; }

		/// <summary>
		/// A non-empty UserName2 alone is not enough; a row that fails the hash check never counts
		/// as confirmed.
		/// </summary>
		public bool IsConfirmed => (this.HashOK && !string.IsNullOrEmpty(this.UserName2));

		/// <summary>
		/// The confirming user must differ from the user who wrote the version, and only an
		/// unconfirmed row whose hash verifies can be confirmed.
		/// </summary>
		public bool CanConfirm => (this.HashOK && string.IsNullOrEmpty(this.UserName2) && this.UserName1 != PRIVARAApplication.GetUserName());

		#region ConfigurationInfo factories

		/// <summary>
		/// ConfigurationInfo factory with the specified document type to edit a new configuration with default name)
		/// </summary>
		/// <param name="docType"></param>
		internal ConfigurationInfo(DocumentTypeEnum docType)
		{
			this.DocType = docType;
			this.Name = "";
			this.ValidFrom = GetDefaultConfigDate(docType);
			this.XML = "";
			this.DateTime1 = DateTime.Now;
			this.UserName1 = PRIVARAApplication.GetUserName();
			// DateTime.MinValue together with a null UserName2 marks an unconfirmed version;
			// SaveToDB skips its date-order check for MinValue.
			this.DateTime2 = DateTime.MinValue;
			this.UserName2 = null;
			this.HashValue = 0;
			this.HashOK = false;
		}

		internal ConfigurationInfo(DocumentTypeEnum docType, DataReader reader)
		{
			this.DocType = docType;
			// A null name from the DB becomes "", so Name is never null for loaded rows.
			this.Name = reader.GetString(0) ?? "";
			this.ValidFrom = reader.GetDate(1);
			this.XML = reader.GetString(2);
			this.DateTime1 = reader.GetDateTime(3);
			this.UserName1 = reader.GetString(4);
			this.DateTime2 = reader.GetDateTime(5);
			this.UserName2 = reader.GetString(6);
			this.HashValue = reader.GetLong(7);
			// Stays false until CheckHash compares the stored HASH with the row contents.
			this.HashOK = false;
		}

		internal ConfigurationInfo(DocumentTypeEnum docType, string name, DataReader reader)
		{
			this.DocType = docType;
			this.Name = name;
			this.ValidFrom = reader.GetDate(0);
			this.XML = reader.GetString(1);
			this.DateTime1 = reader.GetDateTime(2);
			this.UserName1 = reader.GetString(3);
			this.DateTime2 = reader.GetDateTime(4);
			this.UserName2 = reader.GetString(5);
			this.HashValue = reader.GetLong(6);
			this.HashOK = false;
		}

		#endregion

		#region Doc methods

		public static string GetTableName(DocumentTypeEnum docType)
		{
			return DocumentTypeSpecificationArray[(int)docType].TableName;
		}

		public static string GetLabel(DocumentTypeEnum docType)
		{
			return DocumentTypeSpecificationArray[(int)docType].LocalizedLabel;
		}

		public static AbstractConfiguration GetConfiguration(DocumentTypeEnum docType)
		{
			return DocumentTypeSpecificationArray[(int)docType].Configuration;
		}

		public static string GetSubDir(DocumentTypeEnum docType)
		{
			return DocumentTypeSpecificationArray[(int)docType].ToString();
		}

		/// <summary>
		/// Whether the XML of this configuration has no content
		/// </summary>
		/// <returns>true when the XML has no child nodes</returns>
		public bool IsEmpty()
		{
			return !XMLFile.Parse(this.XML).HasChildNodes;
		}

		public int CompareTo(ConfigurationInfo other)
		{
			// Orders by name first, then by VALID_FROM ascending.
			int result = this.Name.CompareTo(other.Name);
			if (result != 0)
			{
				return result;
			}

			return this.ValidFrom.CompareTo(other.ValidFrom);
		}

		private sealed class DocumentTypeSpecification
		{
			internal readonly DocumentTypeEnum DocumentType;
			internal readonly string TableName;
			internal readonly string LocalizedLabel;
			internal readonly AbstractConfiguration Configuration;

			internal DocumentTypeSpecification(DocumentTypeEnum documentType, string tableName, string localizedLabel, AbstractConfiguration configuration)
			{
				this.DocumentType = documentType;
				this.TableName = tableName;
				this.LocalizedLabel = localizedLabel;
				this.Configuration = configuration;
			}

			public override string ToString()
			{
				// Builds a numbered sub-directory name from the enum value plus one. Example: an
				// entry whose value is 2 gives "03_" followed by the enum name.
				return ((int)this.DocumentType + 1).ToString("00") + "_" + this.DocumentType.ToString();
			}
		}

		/// <summary>
		/// Lookups index this array by (int)docType, so the entries must stay in DocumentTypeEnum
		/// value order. PRIVARAGlobalSettings has no table and no configuration, so GetTableName
		/// returns null for it.
		/// </summary>
		private static readonly DocumentTypeSpecification[] DocumentTypeSpecificationArray =
		{
			new DocumentTypeSpecification(DocumentTypeEnum.Table, "CONFIG_TABLE", PRIVARARes.Table, new TableConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.Calendar, "CONFIG_CALENDAR", PRIVARARes.Calendar, new CalendarConfig()),
			new DocumentTypeSpecification(DocumentTypeEnum.Job, "CONFIG_JOB", PRIVARARes.Job, new JobConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.Plan, "CONFIG_PLAN", PRIVARARes.Plan, new PlanConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.IRCurve, "CONFIG_IR_CURVE", PRIVARARes.IRCurve, new YieldCurveConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.CurveAssignment, "CONFIG_ASSIGNMENT", PRIVARARes.CurveAssignment, new CurveAssignmentConfig()),
			new DocumentTypeSpecification(DocumentTypeEnum.Report, "CONFIG_REPORT", PRIVARARes.ReportConfiguration, new ReportConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.ExecuteSQL, "AUDIT_SQL", "SQL", new ExecuteSQLConfiguration()),
			new DocumentTypeSpecification(DocumentTypeEnum.PRIVARAGlobalSettings, null, PRIVARARes.GlobalSettings, null)
		};
		#endregion

		#region get comment and image for lists and dialogs

		/// <summary>
		/// Gives a comment for the use in dialogs and list views
		/// </summary>
		/// <returns>comment for the configuration</returns>
		public string GetComment()
		{
			if (string.IsNullOrEmpty(this.Name))
			{
				return "";
			}

			// Loaded rows start with HashOK false, so the hash is checked before it is read.
			this.CheckHash();

			if (!this.HashOK)
			{
				return PRIVARARes.ConfigManipulated;
			}

			return string.IsNullOrEmpty(this.UserName2) ? PRIVARARes.ConfigUnconfirmed : PRIVARARes.ConfigConfirmed;
		}

		/// <summary>
		/// Gives an image for the use in dialogs and list views
		/// </summary>
		/// <returns>image for the configuration</returns>
		public Image GetImage()
		{
			if (string.IsNullOrEmpty(this.Name))
			{
				return Icon.Get("InvisibleIcon");
			}

			this.CheckHash();

			if (!this.HashOK)
			{
				return Icon.Get("Error");
			}

			return string.IsNullOrEmpty(this.UserName2) ? Icon.Get("Warning") : Icon.Get("OK");
		}

		#endregion

		#region interaction with the PRIVARA application

		public void Confirm()
		{
			if (this.CanConfirm)
			{
				this.UserName2 = PRIVARAApplication.GetUserName();
				this.DateTime2 = DateTime.Now;
				// The hash covers UserName2 and DateTime2, so it must be recomputed after setting
				// them; otherwise the stored row would fail the hash check on the next load.
				this.ComputeHash();
				this.UpdateInDB(false, PRIVARAGlobalSettings.PrimaryDatabase);
			}
		}

		public void RevokeConfirmation()
		{
			if (this.IsConfirmed)
			{
				// Clearing UserName2 to null switches the hash back to the form without
				// confirmation fields.
				this.DateTime2 = DateTime.MinValue;
				this.UserName2 = null;
				this.ComputeHash();
				this.UpdateInDB(false, PRIVARAGlobalSettings.PrimaryDatabase);
			}
		}

		public void ConfirmAsPRIVARAOriginal(Databases.Database database)
		{
			// Editor and confirmer are the same here, which SaveToDB would reject; this path
			// writes through UpdateInDB only.
			this.UserName1 = this.UserName2 = "PRIVARA";
			this.DateTime1 = this.DateTime2 = DateTime.Now;
			this.ComputeHash();
			// true also writes USERNAME_1 and DATETIME_1.
			this.UpdateInDB(true, database);
		}

		/// <summary>
		/// Update line in ConfigTables: Confirmation Date & Time and Hash
		/// Can also update first user / datetime when used with ConfirmAsPRIVARAOriginal for default configs
		/// </summary>
		/// <param name="updateFirstUser">whether we also set UserName1 and DateTime1</param>
		/// <param name="database"> database to update</param>
		private void UpdateInDB(bool updateFirstUser, Databases.Database database)
		{
			try
			{
				StringBuilder sqlText = new StringBuilder();
				switch (this.DocType)
				{
					case DocumentTypeEnum.Table:
					case DocumentTypeEnum.Calendar:
					case DocumentTypeEnum.Job:
					case DocumentTypeEnum.Plan:
					case DocumentTypeEnum.IRCurve:
					case DocumentTypeEnum.CurveAssignment:
					case DocumentTypeEnum.Report:
					{
						// Only an existing row matching NAME and VALID_FROM is updated; no row is
						// inserted when none matches.
						sqlText.Append("UPDATE ").Append(GetTableName(this.DocType)).Append(" SET DATETIME_2=@T, USERNAME_2=@U");
						if (updateFirstUser)
						{
							sqlText.Append(",DATETIME_1 = @V, USERNAME_1 = @W");
						}

						sqlText.Append(", HASH = @H WHERE NAME=@N AND VALID_FROM=@D");

						using (Command command = database.CreateCommand(sqlText))
						{
							// set in DATETIME_2, USERNAME_2 and reset HASH for current document
							Databases.Parameter par1 = command.CreateAndAddParameter(ContentType.DateTime, "@T");
							Databases.Parameter par2 = command.CreateAndAddParameter(ContentType.Text, "@U");
							Databases.Parameter par3 = null, par4 = null;
							if (updateFirstUser)
							{
								par3 = command.CreateAndAddParameter(ContentType.DateTime, "@V");
								par4 = command.CreateAndAddParameter(ContentType.Text, "@W");
							}

							Databases.Parameter par5 = command.CreateAndAddParameter(ContentType.Text, "@H");
							Databases.Parameter par6 = null;
							par6 = command.CreateAndAddParameter(ContentType.Text, "@N");
							Databases.Parameter par8 = command.CreateAndAddParameter(ContentType.Date, "@D");

							par1.Set(this.DateTime2);
							par2.Set(this.UserName2);
							if (updateFirstUser)
							{
								par3!.Set(this.DateTime1);
								par4!.Set(this.UserName1);
							}

							par5.Set(this.HashValue);
							par6.Set(this.Name);
							par8.Set(this.ValidFrom);

							command.ExecuteNonQuery();
						}
					}
						break;

					case DocumentTypeEnum.ExecuteSQL:
					case DocumentTypeEnum.PRIVARAGlobalSettings:
						return; // no document saved in that table
					default:
						throw new SwitchException(typeof(DocumentTypeEnum), this.DocType.ToString());
				}
			}
			catch (Exception e)
			{
				// Errors are reported and swallowed. The in-memory changes made by the caller,
				// including the new hash, remain even when the row was not written.
				PRIVARAApplication.Message(PRIVARARes.ErrorConfigurationSaveFailed, e);
			}
		}

		/// <summary>
		/// Gives the currently valid config in the business date
		/// </summary>
		/// <param name="docType">document type</param>
		/// <param name="name">document name</param>
		/// <param name="db">database to look in (the primary database if null)</param>
		/// <returns>matching currently valid document in the business date</returns>
		public static ConfigurationInfo GetCurrentConfigurationInfo(DocumentTypeEnum docType, string name, Databases.Database db = null)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Loading current Configuration with name is null is impossible!");
			}

			//exit as soon as possible if we are not connected to database!
			db ??= PRIVARAGlobalSettings.PrimaryDatabase;
			if (db == null)
			{
				return null;
			}

			if (docType == DocumentTypeEnum.PRIVARAGlobalSettings)
			{
				return null;
			}

			if (docType == DocumentTypeEnum.ExecuteSQL)
			{
				return null;
			}

			string tableName = GetTableName(docType);

			StringBuilder select = new StringBuilder();
			// The inner query picks, per name, the latest VALID_FROM not after @D. Example:
			// versions valid from D1 < D2 with @D between them return the D1 row.
			select.Append("Select C.VALID_FROM, C.XML, C.DATETIME_1, C.USERNAME_1, C.DATETIME_2, C.USERNAME_2, HASH FROM ").Append(tableName).Append(" C ").Append("INNER JOIN (").Append("SELECT NAME, max(VALID_FROM) as MAXI FROM ").Append(tableName).Append(' ').Append("WHERE VALID_FROM<=@D ").Append("GROUP BY NAME) D ").Append("ON C.NAME=D.NAME and C.VALID_FROM=D.MAXI ").Append("WHERE C.NAME = @N");

			using (Command command = db.CreateCommand(select))
			{
				Databases.Parameter par1 = command.CreateAndAddParameter(ContentType.Date, "@D");
				Databases.Parameter par2 = command.CreateAndAddParameter(ContentType.Text, "@N");
				// Tables use today, every other type uses the global reference date.
				par1.Set(GetDefaultConfigDate(docType));
				par2.Set(name);
				using (DataReader reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						ConfigurationInfo configurationInfo = new ConfigurationInfo(docType, name, reader);
						configurationInfo.CheckHash();
						configurationInfo.IsCurrentVersion = true;
						return configurationInfo;
					}
					else
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Replace from current config - first removes same-name same-validFrom entry if exists, then insert new version
		/// (used when editing a configuration - diaManageConfigurations / frmConfig_...)
		/// </summary>
		/// <param name="db"> database to save to </param>
		internal void Save(Databases.Database db)
		{
			if (string.IsNullOrWhiteSpace(this.Name) || this.ValidFrom.IsNull)
			{
				PRIVARAApplication.Message(PRIVARARes.ErrorConfigurationSaveNone);
				return;
			}

			// a Save is sometimes quite risky: we are about to change the meaning of some documents in the DB
			ConfigurationInfo oldVersion = GetCurrentConfigurationInfo(this.DocType, this.Name, db);
			// A confirmed version cannot be replaced under the same VALID_FROM; saving with
			// another VALID_FROM adds a new version instead.
			if (oldVersion?.IsConfirmed == true && oldVersion.ValidFrom == this.ValidFrom)
			{
				PRIVARAApplication.Message(PRIVARARes.CannotOverrideConfirmedConfiguration);
				return;
			}

			// The hash is computed before the transaction so SaveToDB writes a HASH that matches
			// the fields being inserted.
			this.ComputeHash();

			try
			{
				db.BeginTransaction();

				// Delete and insert run in one transaction, so a failing insert rolls back and the
				// old row stays in place.
				if (oldVersion != null && this.ValidFrom == oldVersion.ValidFrom)
				{
					oldVersion.RemoveFromDB(db);
				}

				this.SaveToDB(db);
				db.Commit();
			}
			catch
			{
				db.Rollback();
				// Unlike UpdateInDB, failures here are rethrown to the caller after the rollback.
				throw;
			}
		}

		/// <summary>
		/// default valid_from date for a configuration, depending on the document type
		/// </summary>
		/// <param name="docType"> document type to examine</param>
		/// <returns> default Date value for the configuration </returns>
		public static Date GetDefaultConfigDate(DocumentTypeEnum docType)
		{
			return (docType == DocumentTypeEnum.Table) ? Date.Today() : PRIVARAGlobalSettings.ReferenceDate;
		}

		/// <summary>
		/// Gives all past configs, including current versions
		/// </summary>
		/// <param name="docType"> document type to look at </param>
		/// <returns>list of all configurations for that document type</returns>
		public static List<ConfigurationInfo> GetPastAndCurrentConfigurations(DocumentTypeEnum docType)
		{
			List<ConfigurationInfo> list = new List<ConfigurationInfo>();

			if (docType == DocumentTypeEnum.PRIVARAGlobalSettings)
			{
				return list;
			}

			StringBuilder select = new StringBuilder();
			select.Append("Select C.NAME, C.VALID_FROM, C.XML, C.DATETIME_1, C.USERNAME_1, C.DATETIME_2, C.USERNAME_2, HASH FROM ").Append(GetTableName(docType)).Append(" C ").Append("WHERE VALID_FROM<=@D ").Append("ORDER BY NAME, VALID_FROM DESC ");

			using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(select))
			{
				command.CreateAndAddParameter(ContentType.Date, "@D").Set(GetDefaultConfigDate(docType));

				using (DataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						ConfigurationInfo configurationInfo = new ConfigurationInfo(docType, reader);
						configurationInfo.CheckHash();
						// Rows come ordered by NAME, then VALID_FROM descending, so the first row
						// of each name is its latest version up to the reference date.
						configurationInfo.IsCurrentVersion = list.Count == 0 || list[list.Count - 1].Name != configurationInfo.Name;
						list.Add(configurationInfo);
					}
				}
			}

			// Special treatment for table configuration; check if we have changes not yet recorded in DB; list duplicate current elements
			if (docType == DocumentTypeEnum.Table)
			{
				List<TableConfiguration> tables = PRIVARAGlobalSettings.PrimaryDatabase.GetTableConfiguration();
				tables.Sort((a, b) => a.Name.CompareTo(b.Name));
				int i = 0;
				foreach (TableConfiguration table in tables)
				{
					// This walk relies on the table list and the DB rows being in the same name
					// order; i only moves forward, so each table costs one pass over the rows at
					// most.
					while (i < list.Count && string.Compare(list[i].Name, table.Name, StringComparison.InvariantCultureIgnoreCase) < 0)
					{
						i++;
					}

					// Because of the descending VALID_FROM order, the row at i is the current
					// version of that name.
					if (i < list.Count && list[i].Name.Equals(table.Name, StringComparison.InvariantCultureIgnoreCase))
					{
						// this loop is for a current version; we have the table configuration available for comparison
						TableConfiguration tableConfiguration = new TableConfiguration();
						tableConfiguration.FromXML(list[i].XML);
						if (PRIVARAGlobalSettings.PrimaryDatabase.Compare(table, tableConfiguration) != 0)
						{
							// report the latest version as an unsaved version;
							XMLBuilder xmlBuilder = new XMLBuilder();
							table.ToXML(xmlBuilder);
							// Name stays "", so GetComment returns "" and GetImage returns the
							// invisible icon for this entry. It is appended after all DB rows, not
							// next to its saved version.
							ConfigurationInfo configurationInfo = new ConfigurationInfo(DocumentTypeEnum.Table)
							{
								IsCurrentVersion = true,
								XML = xmlBuilder.ToString() // HashOK is not set: this is an unsaved version
							};
							list.Add(configurationInfo);
						}
					}
					else
					{
						// this config is not yet in DB; insert it in the list
						XMLBuilder xmlBuilder = new XMLBuilder();
						table.ToXML(xmlBuilder);
						ConfigurationInfo configurationInfo = new ConfigurationInfo(DocumentTypeEnum.Table)
						{
							IsCurrentVersion = true,
							XML = xmlBuilder.ToString() // name not set and HashOK is not set: this is an unsaved version
						};
						list.Add(configurationInfo);
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Gives the currently valid configurations
		/// </summary>
		/// <param name="docType">document type</param>
		/// <returns> list of configurationInfo from the database</returns>
		public static List<ConfigurationInfo> GetAvailableConfigurations(DocumentTypeEnum docType)
		{
			List<ConfigurationInfo> list = new List<ConfigurationInfo>();

			string tableName = GetTableName(docType);

			StringBuilder select = new StringBuilder();
			select.Append("Select C.NAME, C.VALID_FROM, C.XML, C.DATETIME_1, C.USERNAME_1, C.DATETIME_2, C.USERNAME_2, HASH FROM ").Append(tableName).Append(" C ").Append("INNER JOIN (").Append("SELECT NAME, max(VALID_FROM) as MAXI FROM ").Append(tableName).Append(' ').Append("WHERE VALID_FROM<=@D ").Append("GROUP BY NAME) D ").Append("ON C.NAME=D.NAME and C.VALID_FROM=D.MAXI ");

			using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(select))
			{
				command.CreateAndAddParameter(ContentType.Date, "@D").Set(GetDefaultConfigDate(docType));

				using (DataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						ConfigurationInfo configurationInfo = new ConfigurationInfo(docType, reader);
						configurationInfo.CheckHash();
						configurationInfo.IsCurrentVersion = true;
						list.Add(configurationInfo);
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Gives all configurations ordered by name and reverse valid date (except for DocumentTypeEnum.PRIVARAGlobalSettings and DocumentTypeEnum.ExecuteSQL)
		/// (added a list of TableConfiguration for doc type table for check of any modified somewhere in DB but not saved yet!)
		/// </summary>
		/// <returns> list of configurationInfo from the database</returns>
		public static List<ConfigurationInfo> GetAllConfigurations()
		{
			List<ConfigurationInfo> list = new List<ConfigurationInfo>();
			foreach (DocumentTypeEnum docType in Enum.GetValues<DocumentTypeEnum>())
			{
				// special for table configurations: also get all saved configurations not yet saved in DB (for hash check!)
				IndexedList<string, TableConfiguration> tables;
				if (docType == DocumentTypeEnum.Table)
				{
					List<TableConfiguration> l = PRIVARAGlobalSettings.PrimaryDatabase.GetTableConfiguration();
					// Tables are indexed by name so each saved configuration can be matched to its
					// DB table.
					tables = new IndexedList<string, TableConfiguration>(l.Count);
					foreach (TableConfiguration tableConfiguration in l)
					{
						tables.Add(tableConfiguration.Name, tableConfiguration);
					}
				}
				else
				{
					tables = null;
				}
				// get all from each document type (but PRIVARAGlobalSettings and ExecuteSQL)
				if ((docType != DocumentTypeEnum.PRIVARAGlobalSettings) && (docType != DocumentTypeEnum.ExecuteSQL))
				{
					StringBuilder select = new StringBuilder();
					select.Append("Select NAME, VALID_FROM, XML, DATETIME_1, USERNAME_1, DATETIME_2, USERNAME_2, HASH FROM ").Append(DocumentTypeSpecificationArray[(int)docType].TableName).Append(" ORDER BY NAME ASC, VALID_FROM DESC ");

					using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(select))
					using (DataReader reader = command.ExecuteReader())
					{
						string lastname = "";
						while (reader.Read())
						{
							ConfigurationInfo configurationInfo = new ConfigurationInfo(docType, reader);
							configurationInfo.CheckHash();
							// lastname starts as "", so the first row of the first real name is
							// marked current.
							if (lastname != configurationInfo.Name)
							{
								lastname = configurationInfo.Name;
								configurationInfo.IsCurrentVersion = true;
								if (tables != null)
								{
									// tables are handled slightly differently; we add any unsaved configuration in the gui list
									if (tables.Contains(lastname))
									{
										TableConfiguration tableConfiguration = new TableConfiguration();
										tableConfiguration.FromXML(configurationInfo.XML);
										if (PRIVARAGlobalSettings.PrimaryDatabase.Compare(tableConfiguration, tables.GetValueFor(lastname)) != 0)
										{
											// The saved current version no longer matches the
											// table in the DB, so it is flagged as modified.
											configurationInfo.InvalidHash();
										}
									}
									else
									{
										// A saved configuration with no table in the DB is flagged
										// unless its XML has no content.
										if (!configurationInfo.IsEmpty())
										{
											configurationInfo.InvalidHash();
										}
									}

									// null marks the table as matched, so the loop below lists
									// only tables without any saved configuration.
									tables.AddOrReplace(lastname, null); // processed already at least once
								}
							}

							list.Add(configurationInfo);
						}

						if (tables != null)
						{
							foreach (TableConfiguration tableConfiguration in tables.Values)
							{
								if (tableConfiguration != null)
								{
									// Tables whose names start with "BAK_" are not listed as
									// unsaved configurations.
									if (!tableConfiguration.Name.StartsWith("BAK_"))
									{
										ConfigurationInfo configurationInfo = new ConfigurationInfo(DocumentTypeEnum.Table)
										{
											Name = tableConfiguration.Name,
											IsCurrentVersion = true
										};
										configurationInfo.InvalidHash(); // will be added to list at the end; it is not yet saved in DB; and it is shown in red
										list.Add(configurationInfo);
									}
								}
							}
						}
					}
				}
			}

			return list;
		}

		#endregion

		#region hash calculation for unchanged check

		/// <summary>
		/// Computes hash value for line contents in DB
		/// </summary>
		private void ComputeHash()
		{
			// The confirmation fields are part of the hash only when UserName2 is non-null.
			// CheckHash uses the same null test, so both must pick the same form for a stored row
			// to verify.
			this.HashValue = this.UserName2 == null
				? Hash.GetHash(this.Name, this.ValidFrom, this.XML, this.DateTime1, this.UserName1)
				: Hash.GetHash(this.Name, this.ValidFrom, this.XML, this.DateTime1, this.UserName1, this.DateTime2,
				               this.UserName2);

			this.HashOK = true;
		}

		/// <summary>
		/// Invalidate hash (for information not yet saved)
		/// </summary>
		private void InvalidHash()
		{
			// Start from the hash of the current contents, so the perturbation below is applied to
			// a value that would otherwise verify.
			if (!this.HashOK)
			{
				this.ComputeHash();
			}

			// The perturbed value always differs from the computed hash, even when the long
			// multiplication wraps: equality would need 16 * h = -997 modulo 2^64, and 997 is odd.
			// Example: h = 0 gives 997. The next CheckHash therefore keeps HashOK false, and the
			// row shows as manipulated.
			this.HashValue = 17 * this.HashValue + 997;
			this.HashOK = false;
		}

		/// <summary>
		/// Verify hash
		/// </summary>
		private void CheckHash()
		{
			// Once HashOK is true it is never re-verified here; ComputeHash also sets it true.
			// Only rows loaded with HashOK false are compared against their stored HASH.
			if (!this.HashOK)
			{
				if (this.UserName2 == null)
				{
					this.HashOK = (this.HashValue == Hash.GetHash(this.Name, this.ValidFrom, this.XML, this.DateTime1, this.UserName1));
				}
				else
				{
					this.HashOK = (this.HashValue == Hash.GetHash(this.Name, this.ValidFrom, this.XML, this.DateTime1, this.UserName1, this.DateTime2, this.UserName2));
				}
			}
		}

		#endregion

		#region Save, Delete

		private void RemoveFromDB(Databases.Database db)
		{
			// A version is identified by NAME and VALID_FROM together.
			string delete = "DELETE FROM " + GetTableName(this.DocType) + " WHERE NAME=@N and VALID_FROM=@D";
			using (Command command = db.CreateCommand(delete))
			{
				Databases.Parameter par1 = command.CreateAndAddParameter(ContentType.Text, "@N");
				Databases.Parameter par2 = command.CreateAndAddParameter(ContentType.Date, "@D");
				par1.Set(this.Name);
				par2.Set(this.ValidFrom);

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Save one record to ConfigXXX table
		/// </summary>
		private void SaveToDB(Databases.Database db)
		{
			string insert = "INSERT INTO " + GetTableName(this.DocType) + "(NAME, VALID_FROM, XML, DATETIME_1, USERNAME_1, DATETIME_2, USERNAME_2, HASH) " + "VALUES (@N, @D, @X, @T, @U, @S, @V, @H)";
			using (Command command = db.CreateCommand(insert))
			{
				Databases.Parameter par1 = command.CreateAndAddParameter(ContentType.Text, "@N");
				Databases.Parameter par2 = command.CreateAndAddParameter(ContentType.Date, "@D");
				Databases.Parameter par3 = command.CreateAndAddParameter(ContentType.Text, "@X");
				Databases.Parameter par4 = command.CreateAndAddParameter(ContentType.DateTime, "@T");
				Databases.Parameter par5 = command.CreateAndAddParameter(ContentType.Text, "@U");
				Databases.Parameter par6 = command.CreateAndAddParameter(ContentType.DateTime, "@S");
				Databases.Parameter par7 = command.CreateAndAddParameter(ContentType.Text, "@V");
				Databases.Parameter par8 = command.CreateAndAddParameter(ContentType.Hash, "@H");

				par1.Set(this.Name);
				par2.Set(this.ValidFrom);
				par3.Set(this.XML);
				par4.Set(this.DateTime1);
				par5.Set(this.UserName1);
				par6.Set(this.DateTime2);
				par7.Set(this.UserName2);
				par8.Set(this.HashValue);

				// The editor and the confirming user must differ. The parameters are already set,
				// but throwing here stops the insert; inside Save the transaction is rolled back.
				if (this.UserName1 == this.UserName2)
				{
					throw new ArgumentException("Two identical users while try to save the config " + this.Name);
				}

				// A confirmation must come strictly after the edit; MinValue means unconfirmed and
				// is exempt.
				if (this.DateTime2 > DateTime.MinValue && this.DateTime1 >= this.DateTime2)
				{
					throw new ArgumentException("Edit and Confirmation datetimes are in wrong order in config " + this.Name);
				}

				command.ExecuteNonQuery();
			}
		}
		#endregion
	}
}
