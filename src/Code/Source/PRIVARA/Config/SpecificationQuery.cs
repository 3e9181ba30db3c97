/*
 * Holds a database query: its DatabaseType, an optional connection string and a SQL statement.
 * FromXML reads them from a Query element and its Connection and SQL children, rejecting
 * duplicates, a missing statement and any statement that is not a query. ToXML writes them back in
 * the same shape.
 */
namespace PRIVARA.Config {
	using PRIVARA.Databases;
	using PRIVARA.Core;
	using System.Xml;

	internal class SpecificationQuery : IXML {
    #region Instances
    internal DatabaseType DatabaseType { get; private set; }
    internal string SQL { get; private set; }
    internal string ConnectionString { get; private set; }
    #endregion
    #region Constructor
    internal SpecificationQuery() {
    	SQL=string.Empty;
    	ConnectionString=string.Empty;
    }
    #endregion
    #region Serialization
    public void FromXML(XmlElement element) {
    	// The type is parsed first because the query check at the end depends on it.
    	DatabaseType=Parser.ParseEnum<DatabaseType>(element.GetAttribute("type"));
    	ConnectionString=string.Empty;
    	SQL=string.Empty;
    	// Child elements with other names are ignored.
    	foreach(XmlElement xml in element.ChildNodes) {
    		if(xml.Name=="Connection") {
    			// A duplicate is detected only when the earlier entry had text. An empty first
    			// Connection is simply replaced by a later one.
    			if(!string.IsNullOrEmpty(ConnectionString)) {
    				throw new XmlException("Duplicate entry <Connection> in <Query>!");
    			}
    			ConnectionString=xml.InnerText;
    		} else if(xml.Name=="SQL") {
    			if(!string.IsNullOrEmpty(SQL)) {
    				throw new XmlException("Duplicate entry <SQL> in <Query>!");
    			}
    			SQL=xml.InnerText;
    		}
    	}
    	if(string.IsNullOrEmpty(SQL)) {
    		throw new XmlException("Missing SQL statement in <SQl>!");
    	}
    	// Rejects any statement that Command.IsNonQuery classifies as a non-query for this
    	// DatabaseType.
    	if(Command.IsNonQuery(DatabaseType,SQL)) {
    		throw new XmlException("SQL statement in <Query> is not a query statement!");
    	}
    }

    public void ToXML(XMLBuilder xmlBuilder) {
    	xmlBuilder.WriteStartTag("Query","type",DatabaseType.ToString());
    	if(!string.IsNullOrEmpty(ConnectionString)) {
    		// An empty connection string is left out, so reading the output back gives an empty
    		// string again.
    		xmlBuilder.WriteContent("Connection","type",DatabaseType.ToString(),ConnectionString);
    	}
    	xmlBuilder.WriteContent("SQL",SQL);
    	xmlBuilder.WriteCloseTag();
    }
    #endregion
  }
}
