/*
 * Keeps one Key per StaticDataEnum value in an array indexed by the value's ushort number. The
 * static constructor fills it with the enum names. UpdateCustomNames later rebuilds every entry
 * from resource strings and from any non-empty custom names stored in the primary database.
 * Because ToKey reads the same array, the keys it returns depend on whether UpdateCustomNames has
 * run.
 */
using System;

using PRIVARA.Databases;
using PRIVARA.Core;
using PRIVARA.Properties;

namespace PRIVARA.Reporting
{
    internal static class StaticDataEnumExtension
    {
        /// <summary>
        /// Indexed by the enum's underlying ushort value, so numbers not used by any enum member
        /// leave null slots.
        /// </summary>
        private static readonly Key[] key;

        static StaticDataEnumExtension()
        {
            // The array must reach the largest underlying value, not the member count; values 0, 1
            // and 5 give a length of 6.
            int maxValue = 0;
            foreach (ushort u in Enum.GetValuesAsUnderlyingType<StaticDataEnum>())
                if (u > maxValue)
                    maxValue = u;
            key = new Key[maxValue + 1];
            foreach (StaticDataEnum staticDataEnum in Enum.GetValues<StaticDataEnum>())
                key[(ushort)staticDataEnum] = Key.New(staticDataEnum.ToString());
        }

        /// <summary>
        /// Returns the cached key, which reflects custom names once UpdateCustomNames has run.
        /// </summary>
        public static Key ToKey(this StaticDataEnum staticDataEnum)
        {
            return key[(ushort)staticDataEnum];
        }

        public static Key ToKey(this StaticDataEnum staticDataEnum, string prefix)
        {
            // With a prefix, a new Key is built on each call from the plain enum name, so custom
            // names never apply here.
            return string.IsNullOrEmpty(prefix) ? key[(ushort)staticDataEnum] : Key.New(prefix + staticDataEnum.ToString());
        }

        public static void UpdateCustomNames()
        {
            // Same length as key, so both arrays use the same enum-number indexing.
            string[] names = new string[key.Length];
            try
            {
                foreach (StaticDataEnum staticDataEnum in Enum.GetValues<StaticDataEnum>())
                    names[(ushort)staticDataEnum] = staticDataEnum.ToString();
                // Resource strings override the enum names for these members before database rows,
                // which can override them again.
                names[(ushort)StaticDataEnum.New] = PRIVARARes.New;
                names[(ushort)StaticDataEnum.Continued] = PRIVARARes.Continued;
                names[(ushort)StaticDataEnum.Increased] = PRIVARARes.Increased;
                names[(ushort)StaticDataEnum.Decreased] = PRIVARARes.Decreased;
                names[(ushort)StaticDataEnum.Swapped] = PRIVARARes.Swapped;
                names[(ushort)StaticDataEnum.Canceled] = PRIVARARes.Canceled;
                names[(ushort)StaticDataEnum.Matured] = PRIVARARes.Matured;
                names[(ushort)StaticDataEnum.Ancient] = PRIVARARes.Ancient;
                Database database = PRIVARAGlobalSettings.PrimaryDatabase;
                // Returning here also skips the final loop, so the keys keep their previous
                // contents, including the resource names.
                if (database is null)
                    return;
                using Command command = database.CreateCommand("SELECT INTERNAL_NAME, CUSTOM_NAME FROM BUS_STATIC_DATA_NAMES");
                {
                    using DataReader dataReader = command.ExecuteReader();
                    while (dataReader.Read())
                    {
                        // The internal name is matched case-insensitively; rows naming no enum
                        // member are skipped, and a later row for the same member overwrites an
                        // earlier one.
                        if (Enum.TryParse(dataReader.GetString(0), true, out StaticDataEnum staticDataEnum))
                            if (!dataReader.IsNull(1))
                            {
                                // A custom name that is blank after trimming leaves the resource
                                // or enum name in place.
                                string name = dataReader.GetString(1).Trim();
                                if (!string.IsNullOrEmpty(name))
                                    names[(ushort)staticDataEnum] = name;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported and execution continues, so names gathered before the
                // failure are still applied below.
                PRIVARAApplication.Message(PRIVARARes.ErrorRetrievingCustomFieldNames, ex);
            }
            foreach (StaticDataEnum staticDataEnum in Enum.GetValues<StaticDataEnum>())
            {
                int index = (ushort)staticDataEnum;
                // Falls back to the enum name if a slot was left empty.
                string nameOrDefault = string.IsNullOrEmpty(names[index]) ? staticDataEnum.ToString() : names[index];
                key[index] = Key.New(nameOrDefault);
            }
        }
    }
}
