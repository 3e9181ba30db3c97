using System.Windows.Forms;
using System.Data.SqlClient;
using MagicLibrary;


namespace PRIVARA
{
}
