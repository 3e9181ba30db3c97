namespace PRIVARA.Properties {
    using System;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class PRIVARARes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal PRIVARARes() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PRIVARA.Properties.PRIVARARes", typeof(PRIVARARes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string _as_of_ {
            get {
                return ResourceManager.GetString("_as_of_", resourceCulture);
            }
        }
        
        internal static string Abort {
            get {
                return ResourceManager.GetString("Abort", resourceCulture);
            }
        }
        
        internal static string AlignPlanAutomatically {
            get {
                return ResourceManager.GetString("AlignPlanAutomatically", resourceCulture);
            }
        }
        
        internal static string AlignPlanYourself {
            get {
                return ResourceManager.GetString("AlignPlanYourself", resourceCulture);
            }
        }
        
        internal static string Ancient {
            get {
                return ResourceManager.GetString("Ancient", resourceCulture);
            }
        }
        
        internal static string AssumingDictionary {
            get {
                return ResourceManager.GetString("AssumingDictionary", resourceCulture);
            }
        }
        
        internal static string BackupFailed {
            get {
                return ResourceManager.GetString("BackupFailed", resourceCulture);
            }
        }
        
        internal static string BackupSuccessful {
            get {
                return ResourceManager.GetString("BackupSuccessful", resourceCulture);
            }
        }
        
        internal static string ByTime {
            get {
                return ResourceManager.GetString("ByTime", resourceCulture);
            }
        }

        internal static string Calendar {
            get {
                return ResourceManager.GetString("Calendar", resourceCulture);
            }
        }
        
        internal static string CalendarConfig {
            get {
                return ResourceManager.GetString("CalendarConfig", resourceCulture);
            }
        }
        
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        internal static string Canceled {
            get {
                return ResourceManager.GetString("Canceled", resourceCulture);
            }
        }

        internal static string CannotOverrideConfirmedConfiguration {
            get {
                return ResourceManager.GetString("CannotOverrideConfirmedConfiguration", resourceCulture);
            }
        }

        internal static string CheckIf {
            get {
                return ResourceManager.GetString("CheckIf", resourceCulture);
            }
        }
        
        internal static string CircularBackup {
            get {
                return ResourceManager.GetString("CircularBackup", resourceCulture);
            }
        }
        
        internal static string Color {
            get {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }
        
        internal static string ColumnIsUsedInFormulaAndSetToInvisible {
            get {
                return ResourceManager.GetString("ColumnIsUsedInFormulaAndSetToInvisible", resourceCulture);
            }
        }
        
        internal static string ColumnName {
            get {
                return ResourceManager.GetString("ColumnName", resourceCulture);
            }
        }
        
        internal static string ColumnTypeFormula {
            get {
                return ResourceManager.GetString("ColumnTypeFormula", resourceCulture);
            }
        }
        
        internal static string ColumnTypeFraction {
            get {
                return ResourceManager.GetString("ColumnTypeFraction", resourceCulture);
            }
        }
        
        internal static string ColumnTypeLimit {
            get {
                return ResourceManager.GetString("ColumnTypeLimit", resourceCulture);
            }
        }
        
        internal static string ColumnTypeSimple {
            get {
                return ResourceManager.GetString("ColumnTypeSimple", resourceCulture);
            }
        }

        internal static string ColumnTypeTree {
            get {
                return ResourceManager.GetString("ColumnTypeTree", resourceCulture);
            }
        }

        internal static string ColumnTypeWeighted {
            get {
                return ResourceManager.GetString("ColumnTypeWeighted", resourceCulture);
            }
        }

        internal static string ConfigAudit {
            get {
                return ResourceManager.GetString("ConfigAudit", resourceCulture);
            }
        }
        
        internal static string ConfigCheckFailed {
            get {
                return ResourceManager.GetString("ConfigCheckFailed", resourceCulture);
            }
        }

        internal static string ConfigConfirmed {
            get {
                return ResourceManager.GetString("ConfigConfirmed", resourceCulture);
            }
        }

        internal static string ConfigIsReadonly {
            get {
                return ResourceManager.GetString("ConfigIsReadonly", resourceCulture);
            }
        }

        internal static string ConfigManipulated {
            get {
                return ResourceManager.GetString("ConfigManipulated", resourceCulture);
            }
        }

        internal static string ConfigMissing {
            get {
                return ResourceManager.GetString("ConfigMissing", resourceCulture);
            }
        }
        
        internal static string ConfigTabPageHeader1 {
            get {
                return ResourceManager.GetString("ConfigTabPageHeader1", resourceCulture);
            }
        }
        
        internal static string ConfigTabPageHeader2 {
            get {
                return ResourceManager.GetString("ConfigTabPageHeader2", resourceCulture);
            }
        }
        
        internal static string ConfigTabPageHeader3 {
            get {
                return ResourceManager.GetString("ConfigTabPageHeader3", resourceCulture);
            }
        }
        
        internal static string ConfigTabPageHeader4 {
            get {
                return ResourceManager.GetString("ConfigTabPageHeader4", resourceCulture);
            }
        }
        
        internal static string ConfigTabPageIsDeleted {
            get {
                return ResourceManager.GetString("ConfigTabPageIsDeleted", resourceCulture);
            }
        }

        internal static string ConfigTabPageValidFrom {
            get {
                return ResourceManager.GetString("ConfigTabPageValidFrom", resourceCulture);
            }
        }

        internal static string ConfigUnconfirmed {
            get {
                return ResourceManager.GetString("ConfigUnconfirmed", resourceCulture);
            }
        }

        internal static string Confirm {
            get {
                return ResourceManager.GetString("Confirm", resourceCulture);
            }
        }
        
        internal static string ConfirmedAt {
            get {
                return ResourceManager.GetString("ConfirmedAt", resourceCulture);
            }
        }
        
        internal static string ConfirmedBy {
            get {
                return ResourceManager.GetString("ConfirmedBy", resourceCulture);
            }
        }

        internal static string Connection {
            get {
                return ResourceManager.GetString("Connection", resourceCulture);
            }
        }
        
        internal static string ContentType {
            get {
                return ResourceManager.GetString("ContentType", resourceCulture);
            }
        }
        
        internal static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        internal static string Continued {
            get {
                return ResourceManager.GetString("Continued", resourceCulture);
            }
        }

        internal static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        internal static string CopyFilename {
            get {
                return ResourceManager.GetString("CopyFilename", resourceCulture);
            }
        }

        internal static string CreateBATTitle {
            get {
                return ResourceManager.GetString("CreateBATTitle", resourceCulture);
            }
        }
        
        internal static string CreateLNKTitle {
            get {
                return ResourceManager.GetString("CreateLNKTitle", resourceCulture);
            }
        }
        
        internal static string CreatingSQLiteFile {
            get {
                return ResourceManager.GetString("CreatingSQLiteFile", resourceCulture);
            }
        }
        
        internal static string CrossCheckCancel {
            get {
                return ResourceManager.GetString("CrossCheckCancel", resourceCulture);
            }
        }
        
        internal static string CrossCheckConfirm {
            get {
                return ResourceManager.GetString("CrossCheckConfirm", resourceCulture);
            }
        }
        
        internal static string CrossCheckConfirmDelete {
            get {
                return ResourceManager.GetString("CrossCheckConfirmDelete", resourceCulture);
            }
        }
        
        internal static string CrossCheckDelete {
            get {
                return ResourceManager.GetString("CrossCheckDelete", resourceCulture);
            }
        }

        internal static string CrossCheckIncomplete {
            get {
                return ResourceManager.GetString("CrossCheckIncomplete", resourceCulture);
            }
        }

        internal static string CrossCheckQuestion {
            get {
                return ResourceManager.GetString("CrossCheckQuestion", resourceCulture);
            }
        }
        
        internal static string CTRL {
            get {
                return ResourceManager.GetString("CTRL", resourceCulture);
            }
        }

        internal static string CurveAssignment {
            get {
                return ResourceManager.GetString("CurveAssignment", resourceCulture);
            }
        }

        internal static string Data {
            get {
                return ResourceManager.GetString("Data", resourceCulture);
            }
        }
        
        internal static string DatabaseOverview {
            get {
                return ResourceManager.GetString("DatabaseOverview", resourceCulture);
            }
        }
        
        internal static string DateAndDatabase {
            get {
                return ResourceManager.GetString("DateAndDatabase", resourceCulture);
            }
        }
        
        internal static string DataType {
            get {
                return ResourceManager.GetString("DataType", resourceCulture);
            }
        }
        
        internal static string Decreased {
            get {
                return ResourceManager.GetString("Decreased", resourceCulture);
            }
        }
        
        internal static string Default {
            get {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }
        
        internal static string DefaultSheetName {
            get {
                return ResourceManager.GetString("DefaultSheetName", resourceCulture);
            }
        }

        internal static string DTDChildExpected {
            get {
                return ResourceManager.GetString("DTDChildExpected", resourceCulture);
            }
        }
        
        internal static string DTDFixedAttributeError {
            get {
                return ResourceManager.GetString("DTDFixedAttributeError", resourceCulture);
            }
        }
        
        internal static string DTDInvalidAttribute {
            get {
                return ResourceManager.GetString("DTDInvalidAttribute", resourceCulture);
            }
        }
        
        internal static string DTDInvalidAttributeName {
            get {
                return ResourceManager.GetString("DTDInvalidAttributeName", resourceCulture);
            }
        }
        
        internal static string DTDInvalidAttributeValue {
            get {
                return ResourceManager.GetString("DTDInvalidAttributeValue", resourceCulture);
            }
        }
        
        internal static string DTDInvalidChildAtPosition {
            get {
                return ResourceManager.GetString("DTDInvalidChildAtPosition", resourceCulture);
            }
        }
        
        internal static string DTDInvalidElementName {
            get {
                return ResourceManager.GetString("DTDInvalidElementName", resourceCulture);
            }
        }
        
        internal static string DTDNoChildNodeExpected {
            get {
                return ResourceManager.GetString("DTDNoChildNodeExpected", resourceCulture);
            }
        }
        
        internal static string DTDNoPCDataExpected {
            get {
                return ResourceManager.GetString("DTDNoPCDataExpected", resourceCulture);
            }
        }
        
        internal static string DTDPCDataExpected {
            get {
                return ResourceManager.GetString("DTDPCDataExpected", resourceCulture);
            }
        }
        
        internal static string DTDRequiredAttribute {
            get {
                return ResourceManager.GetString("DTDRequiredAttribute", resourceCulture);
            }
        }
        
        internal static string DTDUnexpectedNode {
            get {
                return ResourceManager.GetString("DTDUnexpectedNode", resourceCulture);
            }
        }
        
        internal static string DuplicateAssetID {
            get {
                return ResourceManager.GetString("DuplicateAssetID", resourceCulture);
            }
        }

        internal static string DuplicateColumnIdentifier {
            get {
                return ResourceManager.GetString("DuplicateColumnIdentifier", resourceCulture);
            }
        }

        internal static string DuplicateEntity {
            get {
                return ResourceManager.GetString("DuplicateEntity", resourceCulture);
            }
        }

        internal static string DuplicateInto {
            get {
                return ResourceManager.GetString("DuplicateInto", resourceCulture);
            }
        }
        
        internal static string EditedAt {
            get {
                return ResourceManager.GetString("EditedAt", resourceCulture);
            }
        }
        
        internal static string EditedBy {
            get {
                return ResourceManager.GetString("EditedBy", resourceCulture);
            }
        }

        internal static string Entity {
            get {
                return ResourceManager.GetString("Entity", resourceCulture);
            }
        }

        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string ErrorAutoIndexImport {
            get {
                return ResourceManager.GetString("ErrorAutoIndexImport", resourceCulture);
            }
        }
        
        internal static string ErrorBootstrapCircle {
            get {
                return ResourceManager.GetString("ErrorBootstrapCircle", resourceCulture);
            }
        }
        
        internal static string ErrorBootstrapInvalidBasisCurveTenor {
            get {
                return ResourceManager.GetString("ErrorBootstrapInvalidBasisCurveTenor", resourceCulture);
            }
        }

        internal static string ErrorCalendarNode {
            get {
                return ResourceManager.GetString("ErrorCalendarNode", resourceCulture);
            }
        }

        internal static string ErrorCalendarRoot {
            get {
                return ResourceManager.GetString("ErrorCalendarRoot", resourceCulture);
            }
        }

        internal static string ErrorClosingDatabase {
            get {
                return ResourceManager.GetString("ErrorClosingDatabase", resourceCulture);
            }
        }

        internal static string ErrorColumnExpectedForIndex {
            get {
                return ResourceManager.GetString("ErrorColumnExpectedForIndex", resourceCulture);
            }
        }
        
        internal static string ErrorColumnNameEmpty {
            get {
                return ResourceManager.GetString("ErrorColumnNameEmpty", resourceCulture);
            }
        }
        
        internal static string ErrorColumnNotFound {
            get {
                return ResourceManager.GetString("ErrorColumnNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorColumnNotInTable {
            get {
                return ResourceManager.GetString("ErrorColumnNotInTable", resourceCulture);
            }
        }
        
        internal static string ErrorColumnNullableNotPKSuitable {
            get {
                return ResourceManager.GetString("ErrorColumnNullableNotPKSuitable", resourceCulture);
            }
        }
        
        internal static string ErrorConfigurationLoadNameTable {
            get {
                return ResourceManager.GetString("ErrorConfigurationLoadNameTable", resourceCulture);
            }
        }
        
        internal static string ErrorConfigurationLoadNone {
            get {
                return ResourceManager.GetString("ErrorConfigurationLoadNone", resourceCulture);
            }
        }
        
        internal static string ErrorConfigurationNotFound {
            get {
                return ResourceManager.GetString("ErrorConfigurationNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorConfigurationSaveFailed {
            get {
                return ResourceManager.GetString("ErrorConfigurationSaveFailed", resourceCulture);
            }
        }
        
        internal static string ErrorConfigurationSaveNone {
            get {
                return ResourceManager.GetString("ErrorConfigurationSaveNone", resourceCulture);
            }
        }
        
        internal static string ErrorCreatingSQLiteFile {
            get {
                return ResourceManager.GetString("ErrorCreatingSQLiteFile", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateColumn {
            get {
                return ResourceManager.GetString("ErrorDuplicateColumn", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateColumnInIndex {
            get {
                return ResourceManager.GetString("ErrorDuplicateColumnInIndex", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateColumnInPK {
            get {
                return ResourceManager.GetString("ErrorDuplicateColumnInPK", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateColumnInTable {
            get {
                return ResourceManager.GetString("ErrorDuplicateColumnInTable", resourceCulture);
            }
        }
        
        internal static string ErrorDuplicateIndex {
            get {
                return ResourceManager.GetString("ErrorDuplicateIndex", resourceCulture);
            }
        }
        
        internal static string ErrorEndOfStreamWhileReadingNumber {
            get {
                return ResourceManager.GetString("ErrorEndOfStreamWhileReadingNumber", resourceCulture);
            }
        }
        
        internal static string ErrorExpressionParsing {
            get {
                return ResourceManager.GetString("ErrorExpressionParsing", resourceCulture);
            }
        }

        internal static string ErrorFileExists {
            get {
                return ResourceManager.GetString("ErrorFileExists", resourceCulture);
            }
        }
        
        internal static string ErrorFileNotFound {
            get {
                return ResourceManager.GetString("ErrorFileNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorGlobalSettingsXML {
            get {
                return ResourceManager.GetString("ErrorGlobalSettingsXML", resourceCulture);
            }
        }
        
        internal static string ErrorHardKill {
            get {
                return ResourceManager.GetString("ErrorHardKill", resourceCulture);
            }
        }
        
        internal static string ErrorImportHeaderIdMissmatch {
            get {
                return ResourceManager.GetString("ErrorImportHeaderIdMissmatch", resourceCulture);
            }
        }
        
        internal static string ErrorInvalidCFType {
            get {
                return ResourceManager.GetString("ErrorInvalidCFType", resourceCulture);
            }
        }
        
        internal static string ErrorInvalidFileDestinationSpecified {
            get {
                return ResourceManager.GetString("ErrorInvalidFileDestinationSpecified", resourceCulture);
            }
        }
        
        internal static string ErrorInvalidPathSQLite {
            get {
                return ResourceManager.GetString("ErrorInvalidPathSQLite", resourceCulture);
            }
        }

        internal static string ErrorInvalidTableName {
            get {
                return ResourceManager.GetString("ErrorInvalidTableName", resourceCulture);
            }
        }
        
        internal static string ErrorIRCurveRoot {
            get {
                return ResourceManager.GetString("ErrorIRCurveRoot", resourceCulture);
            }
        }

        internal static string ErrorIRCurveIdenticalMaturity {
            get {
                return ResourceManager.GetString("ErrorIRCurveIdenticalMaturity", resourceCulture);
            }
        }

        internal static string ErrorJobImportAsAndLike {
            get {
                return ResourceManager.GetString("ErrorJobImportAsAndLike", resourceCulture);
            }
        }
        
        internal static string ErrorJobImportNoSourceSpecified {
            get {
                return ResourceManager.GetString("ErrorJobImportNoSourceSpecified", resourceCulture);
            }
        }
        
        internal static string ErrorNameNotFound {
            get {
                return ResourceManager.GetString("ErrorNameNotFound", resourceCulture);
            }
        }

        internal static string ErrorNameStartsWithDigit {
            get {
                return ResourceManager.GetString("ErrorNameStartsWithDigit", resourceCulture);
            }
        }

        internal static string ErrorNoHeaderNoID {
            get {
                return ResourceManager.GetString("ErrorNoHeaderNoID", resourceCulture);
            }
        }

        internal static string ErrorOccured {
            get {
                return ResourceManager.GetString("ErrorOccured", resourceCulture);
            }
        }

        internal static string ErrorOnClosingExcel {
            get {
                return ResourceManager.GetString("ErrorOnClosingExcel", resourceCulture);
            }
        }
        
        internal static string ErrorOnDatabaseOptimization {
            get {
                return ResourceManager.GetString("ErrorOnDatabaseOptimization", resourceCulture);
            }
        }

        internal static string ErrorOpenLink {
            get {
                return ResourceManager.GetString("ErrorOpenLink", resourceCulture);
            }
        }

        internal static string ErrorReportNotFound {
            get {
                return ResourceManager.GetString("ErrorReportNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorRetrievingCustomFieldNames {
            get {
                return ResourceManager.GetString("ErrorRetrievingCustomFieldNames", resourceCulture);
            }
        }
        
        internal static string ErrorTableRoot {
            get {
                return ResourceManager.GetString("ErrorTableRoot", resourceCulture);
            }
        }
        
        internal static string ErrorUnknownCurrency {
            get {
                return ResourceManager.GetString("ErrorUnknownCurrency", resourceCulture);
            }
        }
        
        internal static string ErrorUnknownDCC {
            get {
                return ResourceManager.GetString("ErrorUnknownDCC", resourceCulture);
            }
        }
        
        internal static string ErrorUnknownTradeType {
            get {
                return ResourceManager.GetString("ErrorUnknownTradeType", resourceCulture);
            }
        }
        
        internal static string ErrorXMLAnyIsEmpty {
            get {
                return ResourceManager.GetString("ErrorXMLAnyIsEmpty", resourceCulture);
            }
        }

        internal static string ErrorXMLInvalidDocType {
            get {
                return ResourceManager.GetString("ErrorXMLInvalidDocType", resourceCulture);
            }
        }
    
        internal static string ErrorXMLParsing {
            get {
                return ResourceManager.GetString("ErrorXMLParsing", resourceCulture);
            }
        }

        internal static string ErrorXMLParsingWithDTD {
            get {
                return ResourceManager.GetString("ErrorXMLParsingWithDTD", resourceCulture);
            }
        }

        internal static string ErrorXMLReading {
            get {
                return ResourceManager.GetString("ErrorXMLReading", resourceCulture);
            }
        }
        
        internal static string ErrorXMLWriting {
            get {
                return ResourceManager.GetString("ErrorXMLWriting", resourceCulture);
            }
        }
        
        internal static string EvolutionColumn {
            get {
                return ResourceManager.GetString("EvolutionColumn", resourceCulture);
            }
        }

        internal static string ExceptionError {
            get {
                return ResourceManager.GetString("ExceptionError", resourceCulture);
            }
        }

        internal static string ExportFeedbackFailed {
            get {
                return ResourceManager.GetString("ExportFeedbackFailed", resourceCulture);
            }
        }

        internal static string ExportSuccessful {
            get {
                return ResourceManager.GetString("ExportSuccessful", resourceCulture);
            }
        }
        
        internal static string FallbackDateSystem {
            get {
                return ResourceManager.GetString("FallbackDateSystem", resourceCulture);
            }
        }
        
        internal static string FileCannotBeDeleted {
            get {
                return ResourceManager.GetString("FileCannotBeDeleted", resourceCulture);
            }
        }
        
        internal static string FileCannotBeOpened {
            get {
                return ResourceManager.GetString("FileCannotBeOpened", resourceCulture);
            }
        }
        
        internal static string FileCannotBeSaved {
            get {
                return ResourceManager.GetString("FileCannotBeSaved", resourceCulture);
            }
        }
        
        internal static string FinishedDatabaseOptimization {
            get {
                return ResourceManager.GetString("FinishedDatabaseOptimization", resourceCulture);
            }
        }

        internal static string GlobalSettings {
            get {
                return ResourceManager.GetString("GlobalSettings", resourceCulture);
            }
        }

        internal static string Ignore {
            get {
                return ResourceManager.GetString("Ignore", resourceCulture);
            }
        }
        
        internal static string ImportDatabasePackageDone {
            get {
                return ResourceManager.GetString("ImportDatabasePackageDone", resourceCulture);
            }
        }
        
        internal static string IncludesSeeDoc {
            get {
                return ResourceManager.GetString("IncludesSeeDoc", resourceCulture);
            }
        }
        
        internal static string IncompatibleReportEngines {
            get {
                return ResourceManager.GetString("IncompatibleReportEngines", resourceCulture);
            }
        }
        
        internal static string InconsistentDatesForTradeEngineAndHGBEngine {
            get {
                return ResourceManager.GetString("InconsistentDatesForTradeEngineAndHGBEngine", resourceCulture);
            }
        }
        
        internal static string Increased {
            get {
                return ResourceManager.GetString("Increased", resourceCulture);
            }
        }
        
        internal static string InvalidValidFromDate {
            get {
                return ResourceManager.GetString("InvalidValidFromDate", resourceCulture);
            }
        }
        
        internal static string IRCurve {
            get {
                return ResourceManager.GetString("IRCurve", resourceCulture);
            }
        }

        internal static string IsLatestVersion {
            get {
                return ResourceManager.GetString("IsLatestVersion", resourceCulture);
            }
        }

        internal static string Job {
            get {
                return ResourceManager.GetString("Job", resourceCulture);
            }
        }

        internal static string JobInfoAverageRunTime {
            get {
                return ResourceManager.GetString("JobInfoAverageRunTime", resourceCulture);
            }
        }

        internal static string JobInfoExitCode {
            get {
                return ResourceManager.GetString("JobInfoExitCode", resourceCulture);
            }
        }

        internal static string JobInfoLastRunAt {
            get {
                return ResourceManager.GetString("JobInfoLastRunAt", resourceCulture);
            }
        }

        internal static string JobInfoLastRunBy {
            get {
                return ResourceManager.GetString("JobInfoLastRunBy", resourceCulture);
            }
        }

        internal static string JobInfoLastRunTime {
            get {
                return ResourceManager.GetString("JobInfoLastRunTime", resourceCulture);
            }
        }

        internal static string KeyDelete {
            get {
                return ResourceManager.GetString("KeyDelete", resourceCulture);
            }
        }

        internal static string KeyDown {
            get {
                return ResourceManager.GetString("KeyDown", resourceCulture);
            }
        }

        internal static string KeyInsert {
            get {
                return ResourceManager.GetString("KeyInsert", resourceCulture);
            }
        }

        internal static string KeyLeft {
            get {
                return ResourceManager.GetString("KeyLeft", resourceCulture);
            }
        }

        internal static string KeyRight {
            get {
                return ResourceManager.GetString("KeyRight", resourceCulture);
            }
        }

        internal static string KeyUp {
            get {
                return ResourceManager.GetString("KeyUp", resourceCulture);
            }
        }

        internal static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }
        
        internal static string LicenseInvalid {
            get {
                return ResourceManager.GetString("LicenseInvalid", resourceCulture);
            }
        }
        
        internal static string LicenseTab {
            get {
                return ResourceManager.GetString("LicenseTab", resourceCulture);
            }
        }
        
        internal static string LicenseText {
            get {
                return ResourceManager.GetString("LicenseText", resourceCulture);
            }
        }

        internal static string LoadData {
            get {
                return ResourceManager.GetString("LoadData", resourceCulture);
            }
        }

        internal static string Matured {
            get {
                return ResourceManager.GetString("Matured", resourceCulture);
            }
        }
        
        internal static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        internal static string NameAlreadyUsed {
            get {
                return ResourceManager.GetString("NameAlreadyUsed", resourceCulture);
            }
        }

        internal static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }

        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        internal static string NoConfigName {
            get {
                return ResourceManager.GetString("NoConfigName", resourceCulture);
            }
        }
        
        internal static string NoCrossCheckInConsole {
            get {
                return ResourceManager.GetString("NoCrossCheckInConsole", resourceCulture);
            }
        }
        
        internal static string NoDataToDisplay {
            get {
                return ResourceManager.GetString("NoDataToDisplay", resourceCulture);
            }
        }
        
        internal static string NoDataToExport {
            get {
                return ResourceManager.GetString("NoDataToExport", resourceCulture);
            }
        }
        
        internal static string NoDataToImport {
            get {
                return ResourceManager.GetString("NoDataToImport", resourceCulture);
            }
        }

        internal static string NoDocumentation {
            get {
                return ResourceManager.GetString("NoDocumentation", resourceCulture);
            }
        }
        
        internal static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        internal static string NoPrimaryDatabaseSelected {
            get {
                return ResourceManager.GetString("NoPrimaryDatabaseSelected", resourceCulture);
            }
        }
        
        internal static string NotImplementedLimitForm {
            get {
                return ResourceManager.GetString("NotImplementedLimitForm", resourceCulture);
            }
        }

        internal static string NoValidFromDate {
            get {
                return ResourceManager.GetString("NoValidFromDate", resourceCulture);
            }
        }
        
        internal static string Nullable {
            get {
                return ResourceManager.GetString("Nullable", resourceCulture);
            }
        }
        
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }

        internal static string OKIf {
            get {
                return ResourceManager.GetString("OKIf", resourceCulture);
            }
        }

        internal static string OutputTabTitle {
            get {
                return ResourceManager.GetString("OutputTabTitle", resourceCulture);
            }
        }
        
        internal static string Partition {
            get {
                return ResourceManager.GetString("Partition", resourceCulture);
            }
        }
        
        internal static string PartitionColumn {
            get {
                return ResourceManager.GetString("PartitionColumn", resourceCulture);
            }
        }
        
        internal static string Plan {
            get {
                return ResourceManager.GetString("Plan", resourceCulture);
            }
        }
        
        internal static string PlanErrorCircular {
            get {
                return ResourceManager.GetString("PlanErrorCircular", resourceCulture);
            }
        }
        
        internal static string PlanErrorDuplicateJob {
            get {
                return ResourceManager.GetString("PlanErrorDuplicateJob", resourceCulture);
            }
        }
        
        internal static string PlanErrorFallbackAsSuccessor {
            get {
                return ResourceManager.GetString("PlanErrorFallbackAsSuccessor", resourceCulture);
            }
        }
        
        internal static string PlanErrorFallbackError {
            get {
                return ResourceManager.GetString("PlanErrorFallbackError", resourceCulture);
            }
        }
        
        internal static string PlanErrorPreRunMissing {
            get {
                return ResourceManager.GetString("PlanErrorPreRunMissing", resourceCulture);
            }
        }
        
        internal static string PlanErrorPreRunOutdated {
            get {
                return ResourceManager.GetString("PlanErrorPreRunOutdated", resourceCulture);
            }
        }
        
        internal static string PlanErrorPreRunWithError {
            get {
                return ResourceManager.GetString("PlanErrorPreRunWithError", resourceCulture);
            }
        }
        
        internal static string PlanErrorRunMissing {
            get {
                return ResourceManager.GetString("PlanErrorRunMissing", resourceCulture);
            }
        }
        
        internal static string PlanErrorRunWithError {
            get {
                return ResourceManager.GetString("PlanErrorRunWithError", resourceCulture);
            }
        }
        
        internal static string PlanErrorRunWithWarning {
            get {
                return ResourceManager.GetString("PlanErrorRunWithWarning", resourceCulture);
            }
        }
        
        internal static string PlanErrorUnknownJob {
            get {
                return ResourceManager.GetString("PlanErrorUnknownJob", resourceCulture);
            }
        }
        
        internal static string PlanErrorUnknownSkip {
            get {
                return ResourceManager.GetString("PlanErrorUnknownSkip", resourceCulture);
            }
        }
        
        internal static string PlanErrorUnknownSuccessor {
            get {
                return ResourceManager.GetString("PlanErrorUnknownSuccessor", resourceCulture);
            }
        }

        internal static string PlanIsOK {
            get {
                return ResourceManager.GetString("PlanIsOK", resourceCulture);
            }
        }
        
        internal static string PleaseConfirm {
            get {
                return ResourceManager.GetString("PleaseConfirm", resourceCulture);
            }
        }
        
        internal static string PleaseEnterColumnName {
            get {
                return ResourceManager.GetString("PleaseEnterColumnName", resourceCulture);
            }
        }
        
        internal static string PleaseEnterReportName {
            get {
                return ResourceManager.GetString("PleaseEnterReportName", resourceCulture);
            }
        }
        
        internal static string PrimaryDatabase {
            get {
                return ResourceManager.GetString("PrimaryDatabase", resourceCulture);
            }
        }
        
        internal static string QuestionApplicationClose {
            get {
                return ResourceManager.GetString("QuestionApplicationClose", resourceCulture);
            }
        }
        
        internal static string QuestionDiscardChanges {
            get {
                return ResourceManager.GetString("QuestionDiscardChanges", resourceCulture);
            }
        }
        
        internal static string QuestionOverrideExistingConfig {
            get {
                return ResourceManager.GetString("QuestionOverrideExistingConfig", resourceCulture);
            }
        }
        
        internal static string QuestionOverrideGlobalSettings {
            get {
                return ResourceManager.GetString("QuestionOverrideGlobalSettings", resourceCulture);
            }
        }
        
        internal static string QuestionStartNotEoM {
            get {
                return ResourceManager.GetString("QuestionStartNotEoM", resourceCulture);
            }
        }

        internal static string QuestionStartPlanOnHoliday {
            get {
                return ResourceManager.GetString("QuestionStartPlanOnHoliday", resourceCulture);
            }
        }

        internal static string QuotationMarkMissing {
            get {
                return ResourceManager.GetString("QuotationMarkMissing", resourceCulture);
            }
        }
        
        internal static string ReadAccessDatabase {
            get {
                return ResourceManager.GetString("ReadAccessDatabase", resourceCulture);
            }
        }
        
        internal static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }
        
        internal static string Report {
            get {
                return ResourceManager.GetString("Report", resourceCulture);
            }
        }
        
        internal static string ReportConfiguration {
            get {
                return ResourceManager.GetString("ReportConfiguration", resourceCulture);
            }
        }
        
        internal static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }

        internal static string RevokeConfirmation {
            get {
                return ResourceManager.GetString("RevokeConfirmation", resourceCulture);
            }
        }
        
        internal static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        internal static string SearchingForFile {
            get {
                return ResourceManager.GetString("SearchingForFile", resourceCulture);
            }
        }
        
        internal static string ShowXML {
            get {
                return ResourceManager.GetString("ShowXML", resourceCulture);
            }
        }

        internal static string SortLeafs {
            get {
                return ResourceManager.GetString("SortLeafs", resourceCulture);
            }
        }

        internal static string SortTree {
            get {
                return ResourceManager.GetString("SortTree", resourceCulture);
            }
        }
        
        internal static string StartingDatabaseOptimization {
            get {
                return ResourceManager.GetString("StartingDatabaseOptimization", resourceCulture);
            }
        }

        internal static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }

        internal static string StatusRunning {
            get {
                return ResourceManager.GetString("StatusRunning", resourceCulture);
            }
        }

        internal static string StatusScheduled {
            get {
                return ResourceManager.GetString("StatusScheduled", resourceCulture);
            }
        }

        internal static string StatusSkip {
            get {
                return ResourceManager.GetString("StatusSkip", resourceCulture);
            }
        }

        internal static string StatusStop {
            get {
                return ResourceManager.GetString("StatusStop", resourceCulture);
            }
        }

        internal static string String1 {
            get {
                return ResourceManager.GetString("String1", resourceCulture);
            }
        }

        internal static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }

        internal static string SupportMail {
            get {
                return ResourceManager.GetString("SupportMail", resourceCulture);
            }
        }
        
        internal static string SupportTel {
            get {
                return ResourceManager.GetString("SupportTel", resourceCulture);
            }
        }
        
        internal static string SupportText {
            get {
                return ResourceManager.GetString("SupportText", resourceCulture);
            }
        }
        
        internal static string Swapped {
            get {
                return ResourceManager.GetString("Swapped", resourceCulture);
            }
        }
        
        internal static string SwitchException {
            get {
                return ResourceManager.GetString("SwitchException", resourceCulture);
            }
        }
        
        internal static string Table {
            get {
                return ResourceManager.GetString("Table", resourceCulture);
            }
        }
        
        internal static string TableConfig {
            get {
                return ResourceManager.GetString("TableConfig", resourceCulture);
            }
        }
        
        internal static string TestLicense {
            get {
                return ResourceManager.GetString("TestLicense", resourceCulture);
            }
        }

        internal static string Tree {
            get {
                return ResourceManager.GetString("Tree", resourceCulture);
            }
        }

        internal static string TryAgain {
            get {
                return ResourceManager.GetString("TryAgain", resourceCulture);
            }
        }

        internal static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }

        internal static string UnresolvedColumnDependency {
            get {
                return ResourceManager.GetString("UnresolvedColumnDependency", resourceCulture);
            }
        }
        
        internal static string UserStop {
            get {
                return ResourceManager.GetString("UserStop", resourceCulture);
            }
        }

        internal static string ValidFrom {
            get {
                return ResourceManager.GetString("ValidFrom", resourceCulture);
            }
        }

        internal static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }

        internal static string WarningBootstrapCurveEmpty {
            get {
                return ResourceManager.GetString("WarningBootstrapCurveEmpty", resourceCulture);
            }
        }
        
        internal static string WarningBootstrapHoliday {
            get {
                return ResourceManager.GetString("WarningBootstrapHoliday", resourceCulture);
            }
        }

        internal static string WarningCurrenciesDoNotMatch {
            get {
                return ResourceManager.GetString("WarningCurrenciesDoNotMatch", resourceCulture);
            }
        }

        internal static string WarningDuplicateHeader {
            get {
                return ResourceManager.GetString("WarningDuplicateHeader", resourceCulture);
            }
        }

        internal static string WarningDuplicateKey {
            get {
                return ResourceManager.GetString("WarningDuplicateKey", resourceCulture);
            }
        }

        internal static string WarningIf {
            get {
                return ResourceManager.GetString("WarningIf", resourceCulture);
            }
        }

        internal static string WarningMissingMarketData {
            get {
                return ResourceManager.GetString("WarningMissingMarketData", resourceCulture);
            }
        }

        internal static string WarningNoFileOperation {
            get {
                return ResourceManager.GetString("WarningNoFileOperation", resourceCulture);
            }
        }
        
        internal static string WarningNoFileSourceSpecified {
            get {
                return ResourceManager.GetString("WarningNoFileSourceSpecified", resourceCulture);
            }
        }

        internal static string WarningNoQuote {
            get {
                return ResourceManager.GetString("WarningNoQuote", resourceCulture);
            }
        }
        
        internal static string WarningPlanReloadFailed {
            get {
                return ResourceManager.GetString("WarningPlanReloadFailed", resourceCulture);
            }
        }
        
        internal static string WarningTooMuchBootstrapIterations {
            get {
                return ResourceManager.GetString("WarningTooMuchBootstrapIterations", resourceCulture);
            }
        }
        
        internal static string WarningTooMuchDataForExcel {
            get {
                return ResourceManager.GetString("WarningTooMuchDataForExcel", resourceCulture);
            }
        }

        internal static string WarningTooMuchImpliedCreditSpreadIterations {
            get {
                return ResourceManager.GetString("WarningTooMuchImpliedCreditSpreadIterations", resourceCulture);
            }
        }

        internal static string Welcome {
            get {
                return ResourceManager.GetString("Welcome", resourceCulture);
            }
        }
        
        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
