/*
 * Keeps files under the startup folder in step with copies stored in the database, and also turns
 * a SqlCommand into a readable SQL script. SynchroFile and IsLatestVersion map a logical directory
 * name to a folder under M_StartUp_Path in the same way. Each then compares a lowercase hex MD5 of
 * the local file with a supplied hash. The two-argument IsLatestVersion first looks that hash up
 * in DmfileInfo. SynchroFile downloads file bytes through the Dmfile_Q1 command only when the file
 * is missing or its hash differs. Failures are shown in an error box instead of being thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using SysLib.CustomException;
using System.Windows;
using System.Security.Cryptography;

namespace SysLib
{
    public partial class SysObject : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Hashes the whole file with MD5 and writes each byte as two lowercase hex digits, giving
        /// 32 characters. Callers compare with case-sensitive Equals, so the stored hash must use
        /// this same lowercase form.
        /// </summary>
        private string ComputeFileHash(string filename)
        {
            using (FileStream inputStream = File.Open(filename, FileMode.Open, FileAccess.Read))
            {
                var md5 = System.Security.Cryptography.MD5.Create();
                byte[] hash = md5.ComputeHash(inputStream);
                inputStream.Close();
                StringBuilder sbHash = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // The "x2" format pads each byte to two digits, so byte 10 becomes "0a" and
                    // not "a".
                    sbHash.Append(hash[i].ToString("x2"));
                }
                return sbHash.ToString();
            }
        }
        public void SynchroFile(string sPath, string sFileName, string HashCode)
        {
            try
            {
                // A null or empty hash gives nothing to compare against, so the file is left as it
                // is and no download happens.
                if (string.IsNullOrEmpty(HashCode))
                return;

                string dir_path = sPath;
                // "Elrivik" stands for the startup folder itself; any other value is treated as
                // relative to it, with leading dots and one backslash removed so Path.Combine does
                // not treat it as rooted, e.g. ".\plugins" becomes "plugins".
                if (sPath.Equals("Elrivik"))
                {
                    dir_path = M_StartUp_Path;
                }
                else
                {
                    dir_path = sPath.TrimStart('.').TrimStart('\\');
                    dir_path = Path.Combine(M_StartUp_Path, dir_path);
                }

                string file_path = Path.Combine(dir_path, sFileName);
                SqlCommand cmd;

                // An existing file whose hash matches is already current, so the method returns
                // before any database call.
                if (File.Exists(file_path))
                {
                    string t_file_hash = ComputeFileHash(file_path);
                    if (HashCode.Equals(t_file_hash))
                    {
                        return;
                    }
                }

                // The parameters carry the raw sPath, not the resolved dir_path, so the stored
                // rows are keyed by the logical name such as "Elrivik".
                cmd = SqlCmd("Dmfile_Q1");
                cmd.Parameters.Add(new SqlParameter("@p_DirPath", SqlDbType.NVarChar)).Value = sPath;
                cmd.Parameters.Add(new SqlParameter("@p_FileName", SqlDbType.NVarChar)).Value = sFileName;

                DirectoryInfo di = Directory.CreateDirectory(dir_path);

                // Despite its name, DeleteDirectoryTree deletes nothing. It only makes sure every
                // folder from the root down to dir_path exists.
                DeleteDirectoryTree(di);  //目录不存在则创建它

                // Clearing attributes such as read-only lets the FileMode.Create open below
                // overwrite the old copy.
                if (File.Exists(file_path)) File.SetAttributes(file_path, FileAttributes.Normal);
                // The query result must be a byte array. A failed cast or any other exception here
                // goes to the catch block, and the local file is left untouched.
                byte[] fileBuffer = (byte[])SQLData(cmd);


                // FileMode.Create truncates an existing file, so the stored bytes fully replace
                // the old content.
                FileStream file = File.Open(file_path, FileMode.Create, FileAccess.ReadWrite);
                file.Write(fileBuffer, 0, fileBuffer.Length);
                file.Close();
            }
            catch (Exception err)
            {
                // Every exception is caught and shown here, and the method then returns normally,
                // so callers cannot tell a failed sync from a successful one.
                MessageBoxResult dig = MessageUtil.ShowError("文件同步失败！" + err.ToString());
            }
        }
        public bool IsLatestVersion(string sPath, string sFileName)
        {
            // Takes the first DmfileInfo row whose dirpath and filename match exactly, using
            // case-sensitive ==. With no match the hash is null, and the overload reports the file
            // as latest.
            string hash = DmfileInfo.AsEnumerable()
                .Where(r => r.Field<string>("dirpath") == sPath && r.Field<string>("filename") == sFileName)
                .Select(r => r.Field<string>("HashCode"))
                .FirstOrDefault();
            return IsLatestVersion(sPath, sFileName, hash);
        }
        public bool IsLatestVersion(string sPath, string sFileName,string HashCode)
        {
            bool bLatest = true;

            // With no reference hash there is nothing to check, so the file counts as current.
            if (string.IsNullOrEmpty(HashCode))
                return bLatest;

            // Resolves against M_StartUp_Path, with sPath trimmed and mapped the way SynchroFile does.
            string dir_path = sPath.Equals("Elrivik") ? M_StartUp_Path : Path.Combine(M_StartUp_Path, sPath.TrimStart('.').TrimStart('\\'));
            string file_path = Path.Combine(dir_path, sFileName);
            bool bExists = File.Exists(file_path);
            if (bExists)
            {
                //文件存在
                try
                {
                    var hash = ComputeFileHash(file_path);
                    // Any difference from the stored hash marks the file as outdated.
                    if (!HashCode.Equals(hash)) bLatest = false;
                }
                catch (Exception err)
                {
                    // If hashing throws, for example because the file is locked, the error is
                    // shown but bLatest stays true.
                    MessageBoxResult dig = MessageUtil.ShowError("文件同步失败！" + err.ToString());
                }
            }
            else
            {
                //不存在
                bLatest = false;
            }
            return bLatest;
        }

        /// <summary>
        /// Recurses up to the root first and then creates each missing level on the way back, so
        /// parents are always created before their children.
        /// </summary>
        void DeleteDirectoryTree(DirectoryInfo inDirectory)
        {
            if (inDirectory.Parent != null) DeleteDirectoryTree(inDirectory.Parent);
            if (!inDirectory.Exists) inDirectory.Create();
        }
        public void SetUserPassword(string pass)
        {
            // Only the first row of UserInfo is changed. Nothing happens when the table is null or
            // empty.
            if (UserInfo!=null && UserInfo.Rows.Count>0)
                UserInfo.Rows[0]["pass"] = pass;
        }
        public void SetUserPassword2(string pass)
        {
            if (UserInfo != null && UserInfo.Rows.Count > 0)
                UserInfo.Rows[0]["pass2"] = pass;
        }
        /// <summary>
        /// For each parameter, writes a "--name Type" line and a declare statement, then appends
        /// the command text. Parameters of types not listed in the switch add nothing to the
        /// output.
        /// </summary>
        public String SqlString(SqlCommand cmd)
        {
            StringBuilder info = new StringBuilder();
            string procedureName = "";
            foreach (SqlParameter p in cmd.Parameters)
            {
                if (cmd.CommandType == CommandType.StoredProcedure)
                {
                    // Builds one "execute name" line per parameter, joined by CRLF. For example,
                    // parameters @a and @b give "execute @a\r\nexecute @b".
                    procedureName = String.Format("{0}{1}execute {2}", procedureName, procedureName == "" ? "" : "\r\n", p.ParameterName);
                }
                switch (p.SqlDbType)
                {
                    case SqlDbType.Char:
                    case SqlDbType.NChar:
                        if (p.Size > 0)
                        {
                            info.AppendFormat("--" + p.ParameterName + " {0}({1})\r\n", p.SqlDbType, p.Size);
                        }
                        else
                        {
                            info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        }
                        info.AppendLine();
                        // Single quotes are doubled, so the value O'Neil is written as 'O''Neil'.
                        info.AppendFormat(" declare {0} = '{1}';\r\n", p.ParameterName, p.Value.ToString().Replace("'", "''"));
                        info.AppendLine();
                        break;
                    case SqlDbType.NVarChar:
                    case SqlDbType.VarChar:
                        // A size of 0 is written as (max), e.g. "--@p_FileName NVarChar(max)".
                        if (p.Size > 0)
                            info.AppendFormat("--" + p.ParameterName + " {0}({1})\r\n", p.SqlDbType, p.Size);
                        else
                            info.AppendFormat("--" + p.ParameterName + " {0}(max)\r\n", p.SqlDbType);
                        info.AppendLine();
                        info.AppendFormat(" declare {0} = '{1}';\r\n", p.ParameterName, p.Value.ToString().Replace("'", "''"));
                        info.AppendLine();
                        break;
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                        info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        info.AppendLine();
                        // Null, DBNull or DateTime.MinValue become NULL. Short-circuit evaluation
                        // means the DateTime cast only runs after the null checks have passed.
                        if (p.Value == null || p.Value == DBNull.Value || (DateTime)p.Value == default(DateTime))
                        {
                            info.AppendFormat(" declare {0} {1} ={2};\r\n", p.ParameterName, p.SqlDbType, "NULL");
                        }
                        else
                        {
                            info.AppendFormat(" declare {0} {1} = '{2}';\r\n", p.ParameterName, p.SqlDbType, p.Value);
                        }
                        info.AppendLine();
                        break;
                    case SqlDbType.Bit:
                        info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        info.AppendLine();
                        // Convert.ToBoolean lets values like true or 1 print as 1, and anything
                        // false prints as 0.
                        info.AppendFormat(" declare {0} = {1};\r\n", p.ParameterName, (Convert.ToBoolean(p.Value) == true ? "1" : "0"));
                        info.AppendLine();
                        break;
                    case SqlDbType.Int:
                    case SqlDbType.TinyInt:
                    case SqlDbType.SmallInt:
                    case SqlDbType.BigInt:
                    case SqlDbType.SmallMoney:
                    case SqlDbType.Money:
                    case SqlDbType.Real:
                    case SqlDbType.Float:
                        info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        info.AppendLine();
                        info.AppendFormat(" declare {0} = {1};\r\n", p.ParameterName, p.Value);
                        info.AppendLine();
                        break;
                    case SqlDbType.Decimal:
                        info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        info.AppendLine();
                        // A value whose text is empty is written as 0.00.
                        info.AppendFormat(" declare {0} = {1};\r\n", p.ParameterName, p.Value.ToString().Equals("") ? "0.00" : p.Value);
                        info.AppendLine();
                        break;
                    case SqlDbType.Binary:
                        info.AppendFormat("--" + p.ParameterName + " {0}\r\n", p.SqlDbType);
                        info.AppendLine();
                        info.AppendFormat(" declare {0} = {1};\r\n", p.ParameterName, p.Value);
                        info.AppendLine();
                        break;
                }
            }
            // Append("") returns the same builder, so RetValue and info refer to one object from
            // here on.
            StringBuilder RetValue = info.Append("");
            if (cmd.CommandType == CommandType.StoredProcedure)
            {
                // For a procedure, the command text comes first, then the parameter-list header
                // line, then the execute lines, e.g. "Dmfile_Q1 \r\n--参数列表\r\nexecute @p_DirPath".
                RetValue = info.AppendFormat("{0} {1}\r\n{2}", cmd.CommandText, "\r\n--参数列表", procedureName);
            }
            else
            {
                RetValue = info.Append(cmd.CommandText);
            }
            return RetValue.ToString();
        }
    }
}
