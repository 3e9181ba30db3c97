/*
 * Public enums of content types and the two supported database engines.
 */
namespace PRIVARA.Databases;

public enum ContentType
{
    Boolean,
    Int,
    AutoIndex,
    Double,
    Date,
    DateTime,
    Text,
    TreeText,
    LimitText,
    Tenor,
    Rating,
    Dictionary,
    XML,
    Blob,
    Hash
}

public enum DatabaseType
{
    SQLite,
    SQLServer
}
