/*
 * Describes one table column by key, content type, nullability and default value. The default is
 * normalized at construction: Rating defaults become numeric ids, Text and Tenor defaults are
 * wrapped in single quotes, and other types keep the text as given. Normalizing up front lets two
 * definitions be compared and written out consistently. Equals checks two definitions against each
 * other for a given database type.
 */
using System;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Config
{
    internal class ColumnDefinition
    {
        public Key ColumnID { get; }
        public ContentType ContentType { get; }
        public bool IsNullable { get; }
        public string Default { get; }

        /// <summary>
        /// Examples for Text: "abc" becomes 'abc', a double-quoted "abc" becomes 'abc', and 'abc'
        /// stays unchanged. For Rating, "3" is kept, while a rating name is converted through
        /// Parser.GetRatingID to its id text. A null or empty default gives null.
        /// </summary>
        public ColumnDefinition(string name, ContentType content, bool nullable, string defaultValue)
        {
            ColumnID = Key.New(name);
            ContentType = content;
            IsNullable = nullable;
            Default = null;

            if (!string.IsNullOrEmpty(defaultValue))
            {
                if (ContentType == ContentType.Rating)
                {
                    if (int.TryParse(defaultValue, out int ratingID))
                        Default = defaultValue;
                    else
                    {
                        ratingID = Parser.GetRatingID(defaultValue);
                        Default = ratingID.ToString();
                    }
                }
                else if (ContentType == ContentType.Text || ContentType == ContentType.Tenor)
                {
                    if (defaultValue.Length > 1)
                    {
                        if (defaultValue.StartsWith('\'') && defaultValue.EndsWith('\''))
                            Default = defaultValue;
                        else if (defaultValue.StartsWith('"') && defaultValue.EndsWith('"'))
                            Default = "'" + defaultValue.Substring(1, defaultValue.Length - 2) + "'";
                        else
                            Default = "'" + defaultValue + "'";
                    }
                    else
                        Default = "'" + defaultValue + "'";
                }
                else
                    Default = defaultValue;
            }
        }

        public override string ToString()
        {
            return ColumnID.ToString();
        }

        /// <summary>
        /// This overload does not override object.Equals. Content types count as equal when they
        /// map to the same database data type for the given type, and defaults are compared as
        /// their normalized strings.
        /// </summary>
        public bool Equals(ColumnDefinition other, DatabaseType type)
        {
            return ColumnID == other.ColumnID 
                && IsNullable == other.IsNullable
                && Default == other.Default
                && ContentType.GetDBDataType(type) == other.ContentType.GetDBDataType(type);
        }
    }
}
