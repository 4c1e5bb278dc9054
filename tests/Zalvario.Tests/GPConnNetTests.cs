/*
 * Exercises GPConnNet end to end: finding the GP install through registry keys, the refused
 * sign-in, running SQL and storing attachments over an ODBC connection, and converting images and
 * XML strings to and from bytes. Tests that need a live session get one from SignedIn, which opens
 * the ODBC connection and fills the connection object directly instead of going through GP's
 * login. The tests that change registry keys remove or recreate them afterwards, since those keys
 * are shared machine and user state.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;
using Xunit;

namespace Zalvario.Tests
{
    // GP Connection stand-in (stubs/GPConnNet) through the GP key that stubs/services.sh makes, and the
    // company database behind the ODBC DSN ZalvoGP.
    public class GPConnNetTests
    {
        /// <summary>
        /// Names shared by the live-database tests: the ODBC DSN, the database name (used both as
        /// the SQL database and the GP database name) and the login user.
        /// </summary>
        const string dsn = "ZalvoGP", db = "zalvogp", user = "zalvo";

        [Fact]
        public void GetGPVersionTakesTheHighestVersionKey()
        {
            // Scratch key under the current user's hive, so the real version keys under
            // HKEY_LOCAL_MACHINE are left alone.
            const string path = @"SOFTWARE\Zalvario Tests\Great Plains";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                // Valid and invalid version keys are mixed: v12, v18 and v14 parse to versions,
                // while vX1 and Other must be skipped without failing, so the result is 18, the
                // largest of 12, 18 and 14, not the last key enumerated.
                foreach (string name in new[] { "v12", "v18", "v14", "vX1", "Other" })
                    key.CreateSubKey(name).Close();
                Assert.Equal(18, GPConnNet.GetGPVersion(key));
            }
            // Deleting the parent tree removes the scratch keys so a rerun starts empty;
            // CreateSubKey would otherwise just reopen the existing subkeys.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Zalvario Tests");
        }

        [Fact]
        public void FindsGPThroughTheRegistryAndShutsItDown()
        {
            GPConnNet gp = new GPConnNet();
            // With the v18 key present under HKEY_LOCAL_MACHINE, the parameterless constructor is
            // expected to resolve the version-18 connection library's assembly name.
            Assert.StartsWith("GPConnNet, Version=18.0.0.0", gp.GetGPConnNetAssemblyName());
            gp.Dispose();

            // GP not installed: no connection library to sign in with or to shut down
            const string gpKey = @"SOFTWARE\Microsoft\Business Solutions\Great Plains\v18";
            // Removing the v18 key makes GP look absent; the finally block recreates it so later
            // tests still find it.
            Registry.LocalMachine.DeleteSubKey(gpKey);
            try
            {
                using (GPConnNet missing = new GPConnNet())
                {
                    // Without the key the assembly name comes back empty and sign-in fails, and
                    // Dispose at the end of the using block must not throw even though there is
                    // nothing to shut down.
                    Assert.Equal(string.Empty, missing.GetGPConnNetAssemblyName());
                    Assert.False(missing.GetGPConnection(db, dsn, user, "zalvo"));
                }
            }
            finally
            {
                Registry.LocalMachine.CreateSubKey(gpKey).Close();
            }
        }

        [Fact]
        public void SignInIsRefused()
        {
            using (GPConnNet gp = new GPConnNet(18))
            {
                // GPConnection.Connect leaves ReturnCode at 0, without the success bit 1, so the
                // login is refused and GetGPConnection returns false.
                Assert.False(gp.GetGPConnection(db, dsn, user, "zalvo"));
                // Setting credentials alone does not make a session: RunCommand still fails and
                // reports an error prefixed with the method name.
                gp.SetCredentials(db, db, dsn, user, "zalvo");
                string error;
                DataSet data;
                Assert.False(gp.RunCommand("SELECT 1", out error, out data));
                Assert.StartsWith("RunCommand: ", error);
            }
        }

        // the state that GP's Connect leaves after a successful login
        static GPConnNet SignedIn()
        {
            // Fakes the post-login state by opening the ODBC connection by DSN and database and
            // filling cGPConnObj with the same names, so the data methods can run although GP's
            // own login is refused.
            GPConnNet gp = new GPConnNet();
            gp.odbcConn = new OdbcConnection("Dsn=" + dsn + ";database=" + db + ";UID=" + user + ";");
            gp.odbcConn.Open();
            gp.cGPConnObj = new GPConnObj { sDBName = db, dbName = db, dsnName = dsn, userName = user, password = "zalvo" };
            return gp;
        }

        [Fact]
        public void RunCommandReturnsTheRows()
        {
            using (GPConnNet gp = SignedIn())
            {
                string error;
                DataSet data;
                // UNION with ORDER BY 1 fixes the row order, so Rows[1] holds 8; success leaves
                // error as an empty string rather than null.
                Assert.True(gp.RunCommand("SELECT 7 AS a UNION SELECT 8 ORDER BY 1", out error, out data));
                Assert.Equal(string.Empty, error);
                Assert.Equal(2, data.Tables[0].Rows.Count);
                Assert.Equal(8, data.Tables[0].Rows[1]["a"]);
                // A failing query returns false and passes the database's message through, which
                // names the missing table.
                Assert.False(gp.RunCommand("SELECT * FROM no_such_table", out error, out data));
                Assert.Contains("no_such_table", error);
            }
        }

        [Fact]
        public void AttachmentsAreSavedFoundRetrievedAndDeleted()
        {
            using (GPConnNet gp = SignedIn())
            {
                const string id = "A1B2-TEST";
                // Clears any row left by an earlier failed run so the existence checks start from
                // a known state; the result is ignored because the row may not exist.
                gp.FileDelete(GPConnNet.mAttachmentTable, id);
                Assert.False(gp.FileExists(GPConnNet.mAttachmentTable, id));
                // The first save uses the lower-case id and a full path, the second the upper-case
                // id and a bare name; retrieve is expected to yield the second save's bytes and
                // name, so both ids must address the same attachment.
                Assert.True(gp.FileSave(GPConnNet.mAttachmentTable, "/tmp/first.bin", id.ToLowerInvariant(), new byte[] { 1, 2, 3 }));
                Assert.True(gp.FileSave(GPConnNet.mAttachmentTable, "second.bin", id, new byte[] { 4, 5 }));
                Assert.True(gp.FileExists(GPConnNet.mAttachmentTable, id));

                byte[] bytes = null;
                DateTime modified;
                string fileName;
                Assert.True(gp.FileRetrieve(GPConnNet.mAttachmentTable, id, ref bytes, out modified, out fileName));
                Assert.Equal(new byte[] { 4, 5 }, bytes);
                Assert.Equal("second.bin", fileName);
                // The stored modification time is expected to be today's date with no time part.
                Assert.Equal(DateTime.Today, modified);

                // After a successful delete every lookup fails, and a second delete returns false
                // when no row is left.
                Assert.True(gp.FileDelete(GPConnNet.mAttachmentTable, id));
                Assert.False(gp.FileExists(GPConnNet.mAttachmentTable, id));
                Assert.False(gp.FileRetrieve(GPConnNet.mAttachmentTable, id, ref bytes, out modified, out fileName));
                Assert.False(gp.FileDelete(GPConnNet.mAttachmentTable, id));
            }
        }

        [Fact]
        public void ImagesTurnIntoBytesAndBack()
        {
            // A 3x2 bitmap with one red pixel lets the round trip check both size and pixel
            // content.
            using (Bitmap bitmap = new Bitmap(3, 2))
            {
                bitmap.SetPixel(1, 1, Color.Red);
                // The file name's extension picks the format; .PNG in upper case is accepted, so
                // the extension match ignores case.
                using (Image image = GPConnNet.ImageFromByteData(GPConnNet.ByteDataFromImage(bitmap, "picture.PNG")))
                {
                    Assert.Equal(new Size(3, 2), image.Size);
                    // The decoded image is expected as 24 bits per pixel RGB, although the source
                    // bitmap has the default 32bppArgb format.
                    Assert.Equal(PixelFormat.Format24bppRgb, image.PixelFormat);
                    Assert.Equal(Color.Red.ToArgb(), ((Bitmap)image).GetPixel(1, 1).ToArgb());
                }
                // An extension that is not an image type yields an empty array, not null or an
                // exception.
                Assert.Empty(GPConnNet.ByteDataFromImage(bitmap, "picture.txt"));
            }
        }

        [Fact]
        public void XmlStringsTurnIntoBytesAndBack()
        {
            const string xml = "<Request><RequestHeader id=\"1\" /></Request>";
            // An XML string survives the byte round trip unchanged; bytes that do not decode to
            // XML give an empty string rather than throwing.
            Assert.Equal(xml, GPConnNet.XMLStringFromByteData(GPConnNet.ByteDataFromXMLString(xml)));
            Assert.Equal(string.Empty, GPConnNet.XMLStringFromByteData(new byte[] { 1, 2, 3 }));
        }
    }
}
