/*
 * Wraps a DbParameter and converts the program's value types into values a provider can bind. Date
 * and DateTime values become numbers or DateTime depending on the parameter's DbType, so DbType
 * must be set before the value. Empty values of Date, DateTime, Tenor, Rating and IContent are
 * bound as null. SetContent dispatches on an IContent's ContentType to the direct assignments and
 * to these typed setters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Windows.Forms;

using PRIVARA.Properties;
using PRIVARA.Core;

namespace PRIVARA.Databases
{
    /// <summary>
    /// A wrapper for DbParameter to ease the setting of generic data.
    /// </summary>
    internal sealed class Parameter
    {
        #region fields

        private readonly DbParameter parameter;

        #endregion

        #region control

        internal DbParameter DbParameter
        {
            get
            {
                return parameter;
            }
        }

        internal Parameter(DbParameter parameter)
        {
            this.parameter = parameter;
        }
        #endregion

        #region properties and methods

        internal void Clear()
        {
            parameter.Value = null;
        }

        internal void SetObject(object obj)
        {
            parameter.Value = obj;
        }

        internal void Set(bool value)
        {
            parameter.Value = value;
        }

        internal void Set(int value)
        {
            parameter.Value = value;
        }

        internal void Set(long value)
        {
            parameter.Value = value;
        }

        internal void Set(double value)
        {
            parameter.Value = value;
        }

        internal void Set(string value)
        {
            parameter.Value = value;
        }

        /// <summary>
        /// Int32, Int64 and Double parameters receive the ExcelDate serial number, and every other
        /// DbType receives a DateTime. An empty Date binds null, which DataReader.GetDate reads
        /// back as an empty Date.
        /// </summary>
        internal void Set(Date date)
        {
            if (date.IsNull)
                parameter.Value = null;
            else if (parameter.DbType == DbType.Int32 || parameter.DbType == DbType.Int64 || parameter.DbType == DbType.Double)
                parameter.Value = date.ExcelDate;
            else
                parameter.Value = date.ToDateTime();
        }

        /// <summary>
        /// DateTime.MinValue, the value DataReader.GetDateTime returns for NULL, is bound as null.
        /// Only Double parameters get the OLE Automation number, e.g. noon of day n becomes n +
        /// 0.5. Integer parameters get the DateTime unchanged, unlike in Set(Date).
        /// </summary>
        internal void Set(DateTime value)
        {
            if (value == DateTime.MinValue)
                parameter.Value = null;
            else if (parameter.DbType == DbType.Double)
                parameter.Value = value.ToOADate();
            else
                parameter.Value = value;
        }

        /// <summary>
        /// Tenors are bound as their text form, which DataReader.GetTenor parses back.
        /// </summary>
        internal void Set(Tenor tenor)
        {
            if (tenor.IsNull)
                parameter.Value = null;
            else
                parameter.Value = tenor.ToString();
        }

        /// <summary>
        /// An empty rating binds null; otherwise the Rating's Value is bound.
        /// </summary>
        internal void Set(Rating rating)
        {
            if (rating.IsNull)
                parameter.Value = null;
            else
                parameter.Value = rating.Value;
        }

        internal void Set(byte[] value)
        {
            parameter.Value = value;
        }

        /// <summary>
        /// Serializes to a JSON object, the form DataReader.GetDictionary deserializes.
        /// </summary>
        internal void Set(Dictionary<string, string> dict)
        {
            parameter.Value = JsonSerializer.Serialize(dict);
        }

        /// <summary>
        /// A null or empty content binds null. Date, DateTime, Tenor and Rating go through the
        /// matching Set overload, so their null and DbType rules apply. Text-like types, including
        /// Dictionary and XML, bind their ToString form, and any ContentType without a case throws
        /// SwitchException.
        /// </summary>
        internal void SetContent(IContent? content)
        {
            if (content == null || content.IsNull)
                parameter.Value = null;
            else
            {
                switch (content.ContentType)
                {
                    case ContentType.Boolean:
                        parameter.Value = ((ContentBoolean)content).Value;
                        break;
                    case ContentType.Int:
                        parameter.Value = ((ContentInt)content).Value;
                        break;
                    case ContentType.Double:
                        parameter.Value = ((ContentDouble)content).Value;
                        break;
                    // AutoIndex and Hash contents are both cast to ContentLong.
                    case ContentType.AutoIndex:
                    case ContentType.Hash:
                        parameter.Value = ((ContentLong)content).Value;
                        break;
                    case ContentType.Date:
                        Set((Date)content);
                        break;
                    case ContentType.DateTime:
                        Set(((ContentDateTime)content).Value);
                        break;
                    case ContentType.Tenor:
                        Set((Tenor)content);
                        break;
                    case ContentType.Rating:
                        Set((Rating)content);
                        break;
                    case ContentType.Blob:
                        parameter.Value = ((ContentBlob)content).Value;
                        break;
                    case ContentType.Text:
                    case ContentType.TreeText:
                    case ContentType.LimitText:
                    case ContentType.Dictionary:
                    case ContentType.XML:
                        parameter.Value = content.ToString();
                        break;
                    default:
                        throw new SwitchException(typeof(ContentType), content.ContentType.ToString());
                }
            }
        }
        #endregion
    }
}
