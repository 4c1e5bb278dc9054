/*
 * Opens an ODBC connection through a connection library that is loaded at run time by reflection,
 * then reads and writes attachment blobs through that connection and converts bytes to and from
 * images and XML text. The constructor reads the highest installed version from the registry,
 * checking both the 64-bit and 32-bit views, and loads the matching assembly type; if no version
 * is found or the load fails, gpConnType stays null and no connection can be made. GetGPConnection
 * calls the library's static Startup, then Init and Connect, and records the credentials of a
 * successful login in currentGPConnObj. SetCredentials stores the latest credentials in
 * cGPConnObj. CheckCurrentODBC and RunCommand read those stored values and reconnect through
 * SetCompanyFocus when the live connection string no longer matches them. The file methods use
 * odbcConn as it stands, so a connection must already be set up before they are called.
 */
using System;
using System.Data.Odbc;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace Zalvario
{
	/// <summary>
	/// Owns the ODBC connection and the late-bound connection object. Dispose releases the ODBC
	/// connection first, then calls the library's static Shutdown through CloseGPConnection.
	/// </summary>
	class GPConnNet : IDisposable
	{
		/// <summary>
		/// Fallback file path that LoadAssembly tries when loading by the strong name fails.
		/// </summary>
		const string gpConnNetCommon = @"C:\Program Files\Common Files\microsoft shared\Dexterity\v2.0\GPConnNet.dll";
		/// <summary>
		/// Stays null when the registry holds no version or the load failed. GetGPConnection then
		/// returns false at once, and CloseGPConnection skips Shutdown.
		/// </summary>
		Type gpConnType;
		/// <summary>
		/// Bit mask tested against the library's ReturnCode. Login counts as successful when the
		/// low bit is set, so a code of 3 passes (3 &amp; 1 == 1) and a code of 2 fails.
		/// </summary>
		const int successfulLogin = 1;
		internal OdbcConnection odbcConn;
		internal object gpConnObject;
		/// <summary>
		/// Credentials of the last successful Connect. SetCredentials and SetCompanyFocus compare
		/// against it to decide whether to reconnect.
		/// </summary>
		GPConnObj currentGPConnObj;
		/// <summary>
		/// Latest credentials passed to SetCredentials, including the system database name.
		/// CheckCurrentODBC and RunCommand dereference it, so SetCredentials must run before them.
		/// </summary>
		internal GPConnObj cGPConnObj;
		internal const string mAttachmentTable = "ME240494";

		/// <summary>
		/// Nulling odbcConn keeps a second Dispose from disposing it again, but CloseGPConnection,
		/// and with it Shutdown, runs on every call.
		/// </summary>
		public void Dispose()
		{
			if (odbcConn != null)
			{
				odbcConn.Dispose();
				odbcConn = null;
			}
			CloseGPConnection();
		}

		/// <summary>
		/// When false, SetCredentials writes a fixed mask to the trace instead of the password.
		/// </summary>
		internal Boolean showPassword = false;

		/// <summary>
		/// Picks the larger version from the two registry views. For example, 64-bit gives 0
		/// because the key is missing and 32-bit gives 18, so maxVersion is 18 and the assembly
		/// name is built with Version=18.0.0.0.
		/// </summary>
		internal GPConnNet()
		{
			int maxVersion = 0;
			int appVersion = 0;
			int appVersion32 = 0;
			String registryKey = @"SOFTWARE\Microsoft\Business Solutions\Great Plains";


			// The same key is read from both the 64-bit and 32-bit views because an install may be
			// registered in only one of them.
			RegistryKey loc64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

			// Get the latest version from the 64-bit registry view
			RegistryKey k = loc64.OpenSubKey(registryKey);

			if (k != null)
			{
				appVersion = GetGPVersion(k);

				k.Close();
			}

			RegistryKey loc32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

			// Get the latest version from the 32-bit registry view
			RegistryKey k32 = loc32.OpenSubKey(registryKey);

			if (k32 != null)
			{
				appVersion32 = GetGPVersion(k32);

				k32.Close();
			}

			maxVersion = appVersion32 > appVersion ? appVersion32 : appVersion;

			// Zero means neither view had a subkey starting with "v" followed by two digits, so no
			// load is attempted.
			if (maxVersion == 0)
				gpConnType = null;
			else
			{
				if (!LoadAssembly(String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "GPConnNet, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35",
				                                maxVersion), gpConnNetCommon, @"Microsoft.Dexterity.GPConnection", out gpConnType))
				{
					gpConnType = null;
				}
			}
		}

		/// <summary>
		/// Returns the largest two-digit number found after a leading "v" or "V" among the key's
		/// subkey names, or 0 if none parse. For example, subkeys "v16" and "V18.0" give 16 and 18,
		/// so the result is 18.
		/// </summary>
		internal static int GetGPVersion(RegistryKey installKey)
		{
			int gpVersion = 0;

			// Get all sub keys
			String[] versionKeys = installKey.GetSubKeyNames();

			foreach (String s in versionKeys)
			{
				// see if it is a version
				if (s.StartsWith("v", ZalvoVik.ZalvoVikSettings.appStringComparisonIgnoreCase))
				{
					// Only the two characters after the "v" are read, so "v18.0" yields "18". A
					// name like "vXY" fails TryParse and is skipped.
					String stripped = s.Substring(1, 2);
					int strippedint = 0;

					if (Int32.TryParse(stripped, out strippedint) && strippedint > gpVersion)
						gpVersion = strippedint;
				}
			}
			return gpVersion;
		}

		/// <summary>
		/// Loads the given version directly and skips the registry scan. The name is built the same
		/// way as in the parameterless constructor.
		/// </summary>
		internal GPConnNet(int version)
		{
			// GPConnNet, Version=13.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35

			if (!LoadAssembly(String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "GPConnNet, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35",
			                                version), gpConnNetCommon, @"Microsoft.Dexterity.GPConnection", out gpConnType))
			{
				gpConnType = null;
			}
		}

		/// <summary>
		/// Returns an empty string, not null, when no assembly was loaded.
		/// </summary>
		internal String GetGPConnNetAssemblyName()
		{
			return gpConnType != null ? gpConnType.Assembly.FullName : String.Empty;
		}

		/// <summary>
		/// Tries Assembly.Load by full name first, then LoadFrom on the file path. Each failure is
		/// traced rather than thrown, and the method returns false only when both loads fail or the
		/// type lookup throws.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		static Boolean LoadAssembly(String assemblyName, String fsAssemblyLocation, String assemblyClassName, out Type type)
		{
			Assembly assem = null;

			type = null;

			// Try load the assembly first
			if (!String.IsNullOrEmpty(assemblyName))
			{
				try
				{
					assem = Assembly.Load(assemblyName);
				}
				catch (Exception e)
				{
					string msg = "LoadAssembly: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				}
			}

			// Runs when the name was empty or Assembly.Load threw. If LoadFrom also fails, the
			// method returns false and type remains null.
			if (assem == null)
			{
				try
				{
					assem = Assembly.LoadFrom(fsAssemblyLocation);
				}
				catch (Exception e)
				{
					string msg = "LoadAssembly: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
					return false;
				}
			}
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "Dynamically Loaded Assembly: " + assem.FullName);

			try
			{
				type = assem.GetType(assemblyClassName);
				return true;
			}
			catch (Exception e)
			{
				string msg = "LoadAssembly: " + e.Message;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
			}
			return false;
		}

		/// <summary>
		/// Reconnects from scratch. The sequence is Startup (static, so no target object), create
		/// an instance, Init with the application name and registration key, Connect with the
		/// OdbcConnection and credentials, then read ReturnCode. An empty dbName returns false with
		/// every field cleared.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal Boolean GetGPConnection(string dbName, string dsnName, string userName, string password)
		{
			// reset
			if (odbcConn != null)
				odbcConn.Dispose();
			// Clearing both fields first means a call with an empty dbName leaves no stale
			// connection behind.
			odbcConn = null;
			gpConnObject = null;

			Boolean connectionEstablished = false;

			if (!String.IsNullOrEmpty(dbName))
			{
				// The connection string carries only the database name; the DSN, user and password
				// go to Connect instead.
				odbcConn = new OdbcConnection("DATABASE=" + dbName);

				// By this point odbcConn has already been created, even though no library call is
				// made.
				if (gpConnType == null)
					return false;

				gpConnType.InvokeMember("Startup", BindingFlags.InvokeMethod, null, null, null, ZalvoVik.ZalvoVikSettings.appCulture);

				gpConnObject = Activator.CreateInstance(gpConnType);

				gpConnType.InvokeMember("Init", BindingFlags.InvokeMethod, null, gpConnObject,
				                        new object[]
                   {
                       "Zalvario",
                       "<GPCONN_REGISTRATION_KEY>"
                   }, ZalvoVik.ZalvoVikSettings.appCulture);

				// test connection
				try
				{
					// InvokeMember wraps an exception thrown by Connect in a
					// TargetInvocationException; the catch below logs its message.
					gpConnType.InvokeMember("Connect", BindingFlags.InvokeMethod, null, gpConnObject, new object[] { odbcConn, dsnName, userName, password }, ZalvoVik.ZalvoVikSettings.appCulture);

					// if it returns 1 it logged in
					int loginCode = (int)gpConnType.GetProperty("ReturnCode").GetValue(gpConnObject, null);

					// A failed login code leaves gpConnObject set and currentGPConnObj unchanged,
					// so a later SetCompanyFocus with the same values will try again.
					if ((loginCode & successfulLogin) == successfulLogin)
					{
						connectionEstablished = true;

						// save connection object
						currentGPConnObj = new GPConnObj()
						{
							dbName = dbName,
							dsnName = dsnName,
							userName = userName,
							password = password
						};
					}
					else
					{
						Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>> ERROR <<< GPConn object returncode: " + loginCode.ToString());
					}
				}
				catch (Exception e)
				{
					// Clearing the object makes SetCredentials report false after an exception.
					gpConnObject = null;
					string msg = "GetGPConnection: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				}
			}
			return connectionEstablished;
		}

		/// <summary>
		/// Drops the instance reference, then calls the static Shutdown whenever a type was loaded,
		/// even if no connection was ever made.
		/// </summary>
		internal void CloseGPConnection()
		{
			if (gpConnObject != null)
			{
				gpConnObject = null;
			}

			if (gpConnType != null)
				gpConnType.InvokeMember("Shutdown", BindingFlags.InvokeMethod, null, null, null, ZalvoVik.ZalvoVikSettings.appCulture);
		}

		/// <summary>
		/// Reconnects only when there is no connection object or the DSN, user or password differs
		/// from the last successful login. The database name is not compared here. Returns whether
		/// a connection object exists afterwards.
		/// </summary>
		internal Boolean SetCredentials(string systemDBName, string currentDBName, string dsnName, string userName, string password)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "SetCredentials: {0}, {1}, {2}, {3}, {4}", systemDBName, currentDBName,
			                                                                                       dsnName, userName, showPassword ? password : "password****"));

			// update for retry later
			cGPConnObj = new GPConnObj()
			{
				sDBName = systemDBName,
				dbName = currentDBName,
				dsnName = dsnName,
				userName = userName,
				password = password
			};

			// try update even if null, just in case it was lost.
			if (gpConnObject == null || currentGPConnObj == null || currentGPConnObj.dsnName != dsnName || currentGPConnObj.userName != userName || currentGPConnObj.password != password)
			{
				SetCompanyFocus(currentDBName, dsnName, userName, password);
			}

			if (gpConnObject != null)
				return true;

			return false;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal void ChangeDB(string iDBName)
		{
			if (iDBName != odbcConn.Database)
			{
				try
				{
					odbcConn.ChangeDatabase(iDBName);
				}
				catch (Exception e)
				{
					string msg = "ChangeDB: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				}
			}

		}

		/// <summary>
		/// Pulls Dsn, database and UID out of the connection string with case-sensitive patterns
		/// that need word characters followed by ";". For example,
		/// "Dsn=Acct;database=CO1;UID=user1;" gives "Acct", "CO1" and "user1". A key that does not
		/// match yields an empty string.
		/// </summary>
		internal void CheckCurrentODBC()
		{
			// get settings from odbc

			if (odbcConn != null && !string.IsNullOrEmpty(odbcConn.ConnectionString))
			{
				String connString = odbcConn.ConnectionString;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "ODBC Connection: " + connString);

				String patternDsn = @"Dsn=(\w+)\;";

				Regex regex = new Regex(patternDsn);
				Match m = regex.Match(connString);

				String dsn = m.Groups[1].ToString();
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "Dsn: " + dsn);

				String patternDB = @"database=(\w+)\;";
				regex = new Regex(patternDB);
				m = regex.Match(connString);

				String db = m.Groups[1].ToString();
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "DB: " + db);

				String patternUser = @"UID=(\w+)\;";
				regex = new Regex(patternUser);
				m = regex.Match(connString);

				String user = m.Groups[1].ToString();
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "User: " + user);

				// Any mismatch with the stored credentials, including an empty capture, triggers a
				// reconnect attempt.
				if (cGPConnObj.dsnName != dsn || cGPConnObj.dbName != db || cGPConnObj.userName != user)
				{
					SetCompanyFocus(cGPConnObj.dbName, cGPConnObj.dsnName, cGPConnObj.userName, cGPConnObj.password);
				}
			}
			else
			{
				// With no connection or an empty connection string, a reconnect is always
				// attempted.
				SetCompanyFocus(cGPConnObj.dbName, cGPConnObj.dsnName, cGPConnObj.userName, cGPConnObj.password);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
		SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
		internal Boolean RunCommand(String command, out String errorMessage, out DataSet data)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "RunCommand: " + command);
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, ZalvoVik.ZalvoVikSettings.dash);

			errorMessage = String.Empty;

			CheckCurrentODBC();
			ChangeDB(cGPConnObj.sDBName);

			OdbcDataAdapter odbcData = new OdbcDataAdapter(command, odbcConn);
			data = new DataSet();

			try
			{
				odbcData.Fill(data);
				return true;
			}
			catch (Exception e)
			{
				errorMessage = "RunCommand: " + e.Message;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + errorMessage);
			}
			finally
			{
				odbcData.Dispose();
			}

			return false;
		}


		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
		SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
		internal Boolean FileRetrieve(String tableName, String attachmentID, ref byte[] iBytes, out DateTime modifiedDate, out string fileName)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "FileRetrieve: {0}, {1}",
			                                                                                       tableName, attachmentID));
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, ZalvoVik.ZalvoVikSettings.dash);

			// Setting the outputs up front means every false return yields an empty array, an
			// empty name and DateTime.MinValue.
			iBytes = new byte[0];
			fileName = string.Empty;
			modifiedDate = DateTime.MinValue;

			OdbcCommand odbcCommand = new OdbcCommand(String.Format(
				ZalvoVik.ZalvoVikSettings.appCulture, "SELECT  BinaryBlob, fileName, MODIFDT FROM {0} WHERE Attachment_ID=?",
				tableName),
			                                          odbcConn);
			odbcCommand.Parameters.AddWithValue("@attachmentID", attachmentID.ToUpper(ZalvoVik.ZalvoVikSettings.appCulture));
			OdbcDataReader reader = null;

			try
			{
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "ODBC Command: {0}", odbcCommand.CommandText));

				reader = odbcCommand.ExecuteReader();

				if (reader != null && reader.HasRows)
				{
					// GetValues fills at most the array length and returns the number copied, so
					// this three-column query gives numValues 3 and the two spare slots stay null.
					object[] vals = new object[5];        // expect 3 values returned

					int numValues = reader.Read() ? reader.GetValues(vals) : 0;

					// A second readable row counts as a duplicate ID. Returning here leaves the
					// outputs at their initial empty values because vals has not been copied yet.
					if (reader.Read())
					{
						Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< FileRetrieve() returned more than one file record.");
						return false;
					}

					if (numValues >= 3)
					{
						iBytes = (byte[])vals[0];
                            Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceVerbose, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "BinaryBlob: {0}", Convert.ToBase64String(iBytes)));
                            
						// Trim removes padding the column may add around the stored name.
						fileName = ((String)vals[1]).Trim();
						Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "FileName: {0}", fileName));

						// Only the date part is kept, which matches FileSave storing midnight of
						// the save day.
						modifiedDate = ((DateTime)vals[2]).Date;
						Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "ModifiedDate: {0}", modifiedDate.ToShortDateString()));

						return true;
					}
				}
				else
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< Returned value equals null");
			}
			catch (Exception e)
			{
				String msg = "FileRetrieve: " + e.Message;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
			}
			finally
			{
				if (reader != null)
					reader.Dispose();
				odbcCommand.Dispose();
			}

			return false;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
		SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
		internal Boolean FileSave(String tableName, String fileName, String attachmentID, byte[] dataBytes)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "FileSave: {0}, {1}, {2}",
			                                                                                       tableName, fileName, attachmentID));

			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, ZalvoVik.ZalvoVikSettings.dash);


			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceVerbose, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "Bytes: {0}", Convert.ToBase64String(dataBytes)));

			try
			{
				String command = string.Empty;

				// If FileExists fails for any reason it returns false, so an INSERT is attempted.
				if (FileExists(tableName, attachmentID.ToUpper(ZalvoVik.ZalvoVikSettings.appCulture)))
					command = String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "UPDATE {0} SET BinaryBlob=?, fileName=?, MODIFDT=? WHERE Attachment_ID=?", tableName);
				else
					command = String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "INSERT INTO {0} (BinaryBlob, fileName, MODIFDT, Attachment_ID) VALUES(?, ?, ?, ?)", tableName);

				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, command);

				using (OdbcCommand odbcCommand = new OdbcCommand(command, odbcConn))
				{
					// A command running longer than 10 seconds throws and is caught below as a
					// failed save.
					odbcCommand.CommandTimeout = 10;

					odbcCommand.Parameters.AddWithValue("@binaryBlob", dataBytes);
					// Only the name part is stored; for example "C:\docs\scan.PNG" is saved as
					// "scan.PNG".
					odbcCommand.Parameters.AddWithValue("@fileName", Path.GetFileName(fileName));

					// Today's date at midnight, so a later date-only comparison ignores the time
					// of day.
					DateTime modifiedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);   // strip time for date only compare

					odbcCommand.Parameters.AddWithValue("@modifiedDate", modifiedDate);
					odbcCommand.Parameters.AddWithValue("@attachmentID", attachmentID.ToUpper(ZalvoVik.ZalvoVikSettings.appCulture));

					odbcCommand.Prepare();

                Int32 rowsAffected = 0;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, odbcCommand.CommandText);

				// Any positive row count counts as success; zero rows is traced and falls through
				// to return false.
				if ((rowsAffected = odbcCommand.ExecuteNonQuery()) > 0)
				{
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "Query returned: " + rowsAffected.ToString());
					return true;
				}

				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< Execute non query returned: " + rowsAffected.ToString());
				}
			}
			catch (Exception e)
			{
				string msg = "FileSave: " + e.Message;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
			}
			return false;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal Boolean FileExists(String tableName, String attachmentID)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "FileExists: {0}, {1}",
			                                                                                       tableName, attachmentID));
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, ZalvoVik.ZalvoVikSettings.dash);

			using (OdbcCommand odbcCommand = new OdbcCommand(String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "SELECT 1 FROM {0} WHERE Attachment_ID=?",
			                                                               tableName), odbcConn))
			{
				odbcCommand.Parameters.AddWithValue("@attachmentID", attachmentID.ToUpper(ZalvoVik.ZalvoVikSettings.appCulture));

				try
				{
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "ODBC Command: {0}", odbcCommand.CommandText));
					object result = odbcCommand.ExecuteScalar();

					if (result != null && (int)result == 1)
						return true;
				}
				catch (Exception e)
				{
					String msg = "FileExists: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				}
			}

			return false;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"),
		SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
		internal Boolean FileDelete(String tableName, String attachmentID)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "FileDelete: {0}, {1}",
			                                                                                       tableName, attachmentID));
			Boolean ret = false;
			using (OdbcCommand odbcCommand = new OdbcCommand(String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "DELETE FROM {0} WHERE Attachment_ID=?",
			                                                               tableName), odbcConn))
			{
				odbcCommand.Parameters.AddWithValue("@attachmentID", attachmentID.ToUpper(ZalvoVik.ZalvoVikSettings.appCulture));

				try
				{
					int rowsAffected = 0;     // should be 1 when deleted
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "ODBC Command: {0}", odbcCommand.CommandText));

					if ((rowsAffected = odbcCommand.ExecuteNonQuery()) > 0)
					{
						ret = true;
					}
					else
					{
						Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< Execute non query returned: " + rowsAffected.ToString());
					}
				}
				catch (Exception e)
				{
					String msg = "FileDelete: " + e.Message;
					Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				}
			}
			return ret;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal static byte[] ByteDataFromImage(Image image, string fileName)
		{
			MemoryStream mStream = new MemoryStream();

			System.Drawing.Imaging.ImageFormat imgType;

			string fileExt = Path.GetExtension(fileName).ToLower(ZalvoVik.ZalvoVikSettings.appCulture);

			switch (fileExt)
			{
			case ".bmp":            // Windows Bitmap
				imgType = System.Drawing.Imaging.ImageFormat.Bmp;
				break;
			case ".jpg":            // JPEG image
				imgType = System.Drawing.Imaging.ImageFormat.Jpeg;
				break;
			case ".jpeg":            // JPEG image
				imgType = System.Drawing.Imaging.ImageFormat.Jpeg;
				break;
			case ".gif":            // Graphical Interchange Format
				imgType = System.Drawing.Imaging.ImageFormat.Gif;
				break;
			case ".png":            // Portable Network Graphics   
				imgType = System.Drawing.Imaging.ImageFormat.Png;
				break;

			default:                                    // invalid
				return new byte[0];
			}

			try
			{
				image.Save(mStream, imgType);
			}
			catch (Exception e)
			{
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, "<<<ERROR>> Problem saving image: " + e.Message);
			}
			return mStream.ToArray();
		}

		/// <summary>
		/// Encodes as UTF-16 little-endian, two bytes per character, with no byte-order mark.
		/// </summary>
		internal static byte[] ByteDataFromXMLString(string xmlString)
		{
			return Encoding.Unicode.GetBytes(xmlString);
		}

		// check connection is the same as the initial connection
		internal void SetCompanyFocus(string iDBName, string iDsnName, string iUserName, string iPassword)
		{
			// Reconnects when any of the four values differs from the last successful login, or
			// when there has been none. ChangeDB then runs either way, so the connection ends on
			// iDBName even when no reconnect was needed.
			if (currentGPConnObj == null || currentGPConnObj.dbName != iDBName || currentGPConnObj.dsnName != iDsnName || currentGPConnObj.userName != iUserName || currentGPConnObj.password != iPassword)
			{
				GetGPConnection(iDBName, iDsnName, iUserName, iPassword);
			}

			ChangeDB(iDBName);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal static Image ImageFromByteData(byte[] BitmapData)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "ImageFromByteData");
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceVerbose, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "BinaryBlob: {0}", Convert.ToBase64String(BitmapData)));

			Image bmpStream = null;
			Graphics GraphicsObject = null;

			try
			{
				using (MemoryStream memoryStream = new MemoryStream(BitmapData))
				{
					bmpStream = Image.FromStream(memoryStream);

					Bitmap bitmap = new Bitmap(bmpStream.Width, bmpStream.Height,
					                           System.Drawing.Imaging.PixelFormat.Format24bppRgb);

					GraphicsObject = Graphics.FromImage(bitmap);

					GraphicsObject.DrawImage(bmpStream, new Rectangle(0, 0, bmpStream.Width,
					                                                  bmpStream.Height));

					// The decoded source is released once copied; only the redrawn bitmap is
					// handed back.
					bmpStream.Dispose();
					bmpStream = bitmap;
				}
			}
			catch (Exception e)
			{
				string msg = e.Message;

				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, string.Format(ZalvoVik.ZalvoVikSettings.appCulture,
				                                                                                ">>>ERROR<<< ReadImageOpenUsingAttachmentID ({0}): {1}", e.GetType(), msg));
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, e.StackTrace);

				if (bmpStream != null)
					bmpStream.Dispose();
			}
			finally
			{
				if (GraphicsObject != null)
					GraphicsObject.Dispose();
			}

			return bmpStream;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal static String XMLStringFromByteData(byte[] XMLStringData)
		{
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceInfo, "XMLStringFromByteData");
			Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceVerbose, String.Format(ZalvoVik.ZalvoVikSettings.appCulture, "BinaryBlob: {0}", Convert.ToBase64String(XMLStringData)));

			XmlDocument doc = new XmlDocument();
			// A null resolver stops the parser from fetching external DTDs or entities while
			// loading.
			doc.XmlResolver = null;

			try
			{
				using (Stream stream = new MemoryStream(XMLStringData))
				{
					doc.Load(stream);

					return doc.OuterXml;
				}
			}
			catch (Exception e)
			{
				string msg = "XMLStringFromByteData: " + e.Message;
				Trace.WriteLineIf(ZalvoVik.ZalvoVikSettings.TraceLevelSwitch.TraceError, ">>>ERROR<<< " + msg);
				return String.Empty;
			}
		}
	}

	/// <summary>
	/// Plain holder for one set of credentials. The fields start as empty strings so the
	/// comparisons in SetCredentials, CheckCurrentODBC and SetCompanyFocus never compare against
	/// null field values.
	/// </summary>
	class GPConnObj
	{
		/// <summary>
		/// Only SetCredentials fills this field; RunCommand moves to this database before running
		/// its query.
		/// </summary>
		public string sDBName = String.Empty;
		public string dbName = String.Empty;
		public string dsnName = String.Empty;
		public string userName = String.Empty;
		public string password = String.Empty;
	}
}
