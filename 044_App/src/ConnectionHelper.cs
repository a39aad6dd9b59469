/*
 * Helpers around the database connection. ValidateConnectionString takes the attached database
 * file path from a connection string via ExtractConnectionParts and checks it against a
 * semicolon-separated list decoded from an embedded resource. TestDatabaseConnection opens a SQL
 * Server connection and runs a query built from a resource template, then calls
 * UpdateDefaultConnection, which writes the password into the XML connection table and resets the
 * shared connections. The other members read embedded resources, slice a key string, keep
 * scrambled settings in ProtectedLocalStorage and return paths picked in file dialogs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalnoLio;
using ZalveMex;

namespace App
{
	internal sealed class ConnectionHelper
	{
		/// <summary>
		/// Returns a code. -1 means the connection string has no attached file path. 1 means the
		/// path equals the first or second listed entry. 2 means it matches a later entry or the
		/// only entry. 3 means no such directory exists. 0 means the directory exists but is not
		/// listed.
		/// </summary>
		internal static int ValidateConnectionString(string strConnectionString)
		{
			//현재 Sql이 Local에 설치되어 있는지 확인
			string sqlPath = ExtractConnectionParts(strConnectionString)[2];
			if (string.IsNullOrEmpty(sqlPath)) return -1;

			//System Path에 SQL이 있는지 확인
			var strInstallPath = TextCodec.ApplyTextKey(LocalMachineInfo(), App2.SecondaryKey, 0);
			var strInstancePath = strInstallPath.Split(new[] { ';' });
			// The length check guards the [1] index. A single-entry list falls through to the Any
			// test below and yields 2.
			if(strInstancePath.Length > 1)
			{
				if( strInstancePath[0].Equals(sqlPath, StringComparison.OrdinalIgnoreCase) ||
					strInstancePath[1].Equals(sqlPath, StringComparison.OrdinalIgnoreCase))
				{
					//System Path에 SQL이 있으니 Local 설치 버전
					return 1;
				}
			}
			if (strInstancePath.Any(c => c.Equals(sqlPath, StringComparison.OrdinalIgnoreCase)))
			{
				//System Path에 Sql이 있으니 Local 설치 버전
				return 2;
			}
			if (!Directory.Exists(sqlPath))
			{
				//모든 방법으로 하여도 Local Sql을 찾을 수 없으므로.
				return 3;
			}
			return 0;
		}
		/// <summary>
		/// SQLServer연결 정보 문자열에서 지정된 정보를 추출하여서 배열로 반환
		/// </summary>
		/// <param name="strConnectionString">SQL Connection String</param>
		/// <returns>[0]:IP Address, [1]:DATA BASE NAME, [2]:SQL SERVER Path</returns>
		internal static string[] ExtractConnectionParts(string strConnectionString)
		{
			// There are three fixed slots. On empty input or a parse failure they stay null, so
			// ValidateConnectionString sees a null path and returns -1.
			string[] strInfo = new string[3];
			if (string.IsNullOrEmpty(strConnectionString)) return strInfo;
			try
			{
				SqlConnectionStringBuilder scsb = strConnectionString.GetConnectString();
				 strInfo[0] = scsb.DataSource;
				 strInfo[1] = scsb.InitialCatalog;

				 strInfo[2] = scsb.AttachDBFilename;
				return strInfo;
			}
			catch (Exception)
			{
			}
			return strInfo;
		}
		/// <summary>
		/// Reads the whole embedded text resource named by ResourceName4. ValidateConnectionString
		/// decodes it and splits it on ';'.
		/// </summary>
		private static string LocalMachineInfo()
		{
			Assembly localAssembly = Assembly.GetAssembly(typeof(ConnectionHelper));
			string resourceName = Properties.Resources.ResourceName4;
			string installPath = "";
			using (Stream stream = localAssembly.GetManifestResourceStream(resourceName))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					installPath = reader.ReadToEnd();
				}
			}

			return installPath;
		}
		internal static byte[] GetEmbeddedBytes()
		{
			return GetResourceFileToSend();
		}

		/// <summary>
		/// Reads the whole embedded resource named by ResourceName5 into memory and returns it
		/// decompressed by LicenseActivationWindow.DecompressBytes.
		/// </summary>
		private static byte[] GetResourceFileToSend()
		{
			Assembly localAssembly = Assembly.GetAssembly(typeof(ConnectionHelper));
			string resourceName = Properties.Resources.ResourceName5;
			byte[] binary = new byte[0];
			using (Stream stream = localAssembly.GetManifestResourceStream(resourceName))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					binary = reader.ReadBytes((int)reader.BaseStream.Length);
					binary = LicenseActivationWindow.DecompressBytes(binary);
				}
			}

			return binary;
		}
		/// <summary>
		/// Returns the substring of ResourceKey that starts at cnt % 5 and is cnt % 8 + 5
		/// characters long. For example, cnt 13 gives start 3 and length 10. An out-of-range cnt is
		/// treated as 10, which gives start 0 and length 7.
		/// </summary>
		internal static string SliceKeyText(int cnt)
		{
			string strKeyResource = Properties.Resources.ResourceKey;
			if (cnt < 0 || cnt > strKeyResource.Length) cnt = 10;
			//Key를 구성하기 위한 초기 색인인 n
			var n = cnt % 5; //n : 0~4 사이의 값
			//Key구서에 사용할 문자숫자
			var m = cnt % 8; //m : 0~7 사이의 값
			m += 5; //m : 5~12까지의 값

			return strKeyResource.Substring(n, m);
		}
		/// <summary>
		/// Stores the value under key as the Base64 of its scrambled form. Empty input, or any
		/// failure, writes nothing.
		/// </summary>
		internal static void WriteEncryptedSetting(string value, string key)
		{
			if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(key)) return;
			try
			{
				string encoded = TextCodec.Scramble(value);
				ProtectedLocalStorage.CreatePackageQuery(key, TextCodec.ToBase64(encoded));
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Reverses WriteEncryptedSetting by decoding the Base64 and then applying Scramble again.
		/// Returns "" for an empty key, a missing entry or any failure.
		/// </summary>
		internal static string ReadEncryptedSetting(string key)
		{
			try
			{
				if (string.IsNullOrEmpty(key)) return "";
				if (!ProtectedLocalStorage.IsPackageQueryCreated(key)) return "";
				var stored = ProtectedLocalStorage.RetrieveKeyByPackageQuery(key);
				var value = TextCodec.Scramble(TextCodec.FromBase64(stored));
				return value;
			}
			catch (Exception) { }
			return "";
		}

		internal static bool IsValidKey(string ver)
		{
			// Needs at least eight characters after trimming, and is then true only if the
			// untrimmed text names an existing directory.
			if (string.IsNullOrEmpty(ver) || ver.Trim().Length < 8) return false;
			return Directory.Exists(ver);
		}
		/// <summary>
		/// Ip Address, User Id, User Pw로 Server를 연결하고자 하는 경우.
		/// </summary>
		internal static int TestDatabaseConnection(string ipAddress, string userId, string userPw, string storedPw)
		{
			// This is the progress marker returned on failure. -1 means building the command
			// failed, 1 means opening the connection failed, 2 means the query failed and 3 means
			// saving the connection failed. A return of 0 means every step succeeded.
			int currectCnt = -1;
			try
			{
				SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder();
				scsb.DataSource = ipAddress;
				scsb.InitialCatalog = StringTable.GetString(18279);
				scsb.UserID = userId;
				scsb.Password = userPw;
				// The template slots {0}, {1} and {2} receive userId, storedPw and userPw.
				var processSQLSAQuery = string.Format(Properties.Resources.ServerCheck, userId, storedPw, userPw);
				currectCnt = 1;
				SqlConnection conn = new SqlConnection(scsb.ConnectionString);
				conn.Open();
				currectCnt = 2;
				SqlCommand cmd = new SqlCommand(processSQLSAQuery, conn);
				var result = cmd.ExecuteNonQuery();
				conn.Close();
				currectCnt = 3;
				// It is storedPw, not userPw, that is written to the connection table.
				UpdateDefaultConnection(ipAddress, userId, storedPw);
				currectCnt = 4;
			}
			catch(Exception)
			{
				return currectCnt;
			}
			
			return 0;
		}
		/// <summary>
		/// Loads the XML connection table and hands it to the overload below, which updates and
		/// saves it.
		/// </summary>
		internal static void UpdateDefaultConnection(string ipAddress, string userId, string userPw)
		{
			XmlTableLoader loader = new XmlTableLoader();
			loader.Load();
			UpdateDefaultConnection(ipAddress, userId, userPw, loader);
		}
		/// <summary>
		/// 로그인 정보를 이용하여서 기본 연결을 재설정
		/// </summary>
		internal static void UpdateDefaultConnection(string ipAddress, string userId, string userPw, 
														XmlTableLoader loader)
		{		
			// The password is encoded once and written into every row whose server and user
			// columns match case-insensitively. No row is added when none match.
			var encryptedPw = TextCodec.ApplyTextKey(userPw, App2.SecondaryKey, 1);

			foreach (DataRow row in loader.Table.Rows)
			{
				if (row[StringTable.GetString(3514)].ToString().Equals(ipAddress, StringComparison.OrdinalIgnoreCase) &&
					row[StringTable.GetString(3535)].ToString().Equals(userId, StringComparison.OrdinalIgnoreCase))
				{
					row[StringTable.GetString(3548)] = encryptedPw;
				}
			}
			// The file is saved and reloaded before App2.ConnectionString is read below, so the
			// new default carries the updated password.
			loader.Save();
			App2.LoadConfigFile();

			if (DalnoLio.StartupBase.SysObj != null && DalnoLio.StartupBase.SysObj.QConnection != null)
			{
				foreach (SqlConnection conn in DalnoLio.StartupBase.SysObj.QConnection)
				{
					try
					{
						// Each close has its own try, so one failing connection does not stop the
						// others from being closed.
						if (conn.State == ConnectionState.Open) conn.Close();
					}
					catch (Exception)
					{
					}
				}
			}

			try
			{
				// If SysObj is null or either call throws, the saved file still holds the change
				// but the shared default stays as it was.
				DalnoLio.StartupBase.SysObj.DEFAULT_CONNECTION_STRING = App2.ConnectionString;
				DalnoLio.StartupBase.SysObj.SetConnectionInfomation(DalnoLio.StartupBase.SysObj.HospitalName);
			}
			catch(Exception)
			{
			}
		}
		/// <summary>
		/// Save file에 대한 사용자가 선택한 경로를 반환한다.
		/// </summary>
		/// <returns></returns>
		public static string BrowseOpenFile()
		{
			OpenFileDialog open = new OpenFileDialog();
			open.Title = Properties.Resources.FileDialogCreate;
			open.Filter = Properties.Resources.FileDialogFilter;
			open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

			bool? result = open.ShowDialog();
			// Cancelling or closing the dialog gives null or false, which is returned as an empty
			// string.
			if (result != true) return "";

			return open.FileName;
		}
        /// <summary>
        /// Save file에 대한 사용자가 선택한 경로를 반환한다.
        /// </summary>
        /// <returns></returns>
        public static string BrowseSaveFile()
        {
            SaveFileDialog open = new SaveFileDialog();
            open.Title = Properties.Resources.FileDialogCreate;
            open.Filter = Properties.Resources.FileDialogFilter;
            open.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            bool? result = open.ShowDialog();
            // An empty string means the user chose no file.
            if (result != true) return "";

            return open.FileName;
        }
	}
}
