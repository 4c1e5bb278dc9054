// Stand-in for Microsoft Dynamics GP's GP Connection library (GPConnNet.dll), which needs GP itself and
// cannot be had here. It holds only the members that Zalvario.GPConnNet calls. GP's registration key is a
// licence check: this stand-in accepts no key, so Connect never logs in and ReturnCode never has the
// success bit (1) set.
using System.Data.Odbc;

namespace Microsoft.Dexterity
{
    public class GPConnection
    {
        public int ReturnCode { get; private set; }

        public static void Startup() { }

        public static void Shutdown() { }

        public void Init(string product, string registrationKey) { }

        public void Connect(OdbcConnection connection, string dsnName, string userName, string password)
        {
            ReturnCode = 0; // not registered: no login
        }
    }
}
