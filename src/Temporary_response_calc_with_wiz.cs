/*
 * Integer column-type codes; the add-column combo's index plus one yields them.
 */
using System.Windows.Forms;
using System.Data.SqlClient;

namespace PRIVARA
{
	public class DataTypes
	{
		public const int DATE = 1;
		public const int FLOAT = 2;
		public const int INT = 3;
		public const int STRING = 4;
	}
}
