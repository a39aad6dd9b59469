/*
 * Loads menu rows from a parameterized SQL query and turns each visible row into a Command, taking
 * its program and host kind from a supplied command with the same id. It also builds colour
 * entries from commands that carry a program and a usable colour. CommandLoader does the loading
 * and copying. ColorEntry holds one colour with its own copy of a command, and ColorEntryList
 * stores entries and looks them up by colour. ItemMouseEventArgs bundles an entry with mouse and
 * hit details for event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Collections.ObjectModel;
using DalnoLio;
using ZalveMex;

namespace App
{
	public class CommandLoader
	{
		// Excute Simple Command
		public DataTable RunQuery(string customInfo)
		{
			// The query text and both parameter names come from the string table, and the first
			// parameter always carries the current language value.
			SqlCommand sqlCmd = new SqlCommand (StringTable.GetString (17403));
			sqlCmd.Parameters.Add(new SqlParameter(StringTable.GetString (9087), SqlDbType.VarChar){Value = StartupBase.M_LAN});
			sqlCmd.Parameters.Add(new SqlParameter(StringTable.GetString (9108), SqlDbType.VarChar){Value = customInfo});

			DataSet dataSet = StartupBase.ExecuteDataSet(sqlCmd);

			// A query that yields no result set returns null rather than an empty table, so
			// callers have to check for it.
			if (dataSet.Tables.Count > 0)
				return dataSet.Tables[0];

			return null;
		}

		// Excute Common Command
		public List<Command> BuildCommands(IEnumerable<Command> filteredCommands)
		{
			List<Command> cmdList = new List<Command> ();

			try
			{
				// The language value is also passed as customInfo, so both parameters carry the
				// same value here. If no table comes back, reading Rows throws inside the try,
				// which is logged and leaves an empty list.
				DataTable dt1 = RunQuery (StartupBase.M_LAN);

				foreach (DataRow dr1 in dt1.Rows)
				{
					if (!MainWindow.IsCommandVisible(dr1)) continue;

					Command sqlCmd = new Command ();

					sqlCmd.menu_id = Convert.ToString(dr1[StringTable.GetString(2024)]).Trim();
					// The alternate layout swaps the two source columns between bar and
					// bar2.
					sqlCmd.bar = Convert.ToString(dr1[StartupBase.IsAlternateLayout ? StringTable.GetString(17521) : StringTable.GetString(17500)]).Trim();
					sqlCmd.bar2 = Convert.ToString(dr1[StartupBase.IsAlternateLayout ? StringTable.GetString(17500) : StringTable.GetString(17521)]).Trim();
					sqlCmd.picture = Convert.ToString(dr1[StringTable.GetString(17540)]).Trim();
					sqlCmd.Process_Pic = Convert.ToString(dr1[StringTable.GetString(17555)]).Trim();
					sqlCmd.Process_Pic2 = Convert.ToString(dr1[StringTable.GetString(17578)]).Trim();
					sqlCmd.Process_Pic3 = Convert.ToString(dr1[StringTable.GetString(17603)]).Trim();
					sqlCmd.Process_Pic4 = Convert.ToString(dr1[StringTable.GetString(17628)]).Trim();
					// The program and its host kind come from the user's command of the same id; a
					// row with none carries no program and runs nothing.
					Command source = filteredCommands.FirstOrDefault(c => c.menu_id == sqlCmd.menu_id);
					if (source != null)
					{
						sqlCmd.procedure = source.procedure;
						sqlCmd.x86 = source.x86;
					}

					cmdList.Add (sqlCmd);
				}
			}
			catch (Exception ex)
			{
				// A failure part way through keeps the commands built before it, so the returned
				// list can be partial.
				StartupBase.LogError(ex);
			}

			return cmdList;
		}	

		public static ColorEntryList BuildColorEntries(string sPlaceHolder, IEnumerable<Command> filteredCommands)
		{
            ColorEntryList sValue_List = new ColorEntryList();
            int index = -1;

            try
			{
                System.Drawing.Color color = System.Drawing.Color.Empty;
                // Only the first two characters of each id are compared. With placeholder "AB00",
                // ids "AB01" and "AB17" pass and "CD01" does not. An id or placeholder shorter
                // than two characters makes Substring throw, which ends the whole loop through the
                // outer catch.
                foreach (var item in filteredCommands.Where(a => (a.menu_id.Substring(0, 2) == sPlaceHolder.Substring(0, 2) && !string.IsNullOrEmpty(a.procedure))))
				{
					try
					{
                        int? test = item.Color;
                        // Null, 0 and -1 are treated as no colour. A value that ColorTranslator
                        // cannot read also skips the command, through the inner catch.
                        if (test == null || test == 0 || test == -1)
                        {
                            continue;
                        }
                        test = item.Color;
                        color = System.Drawing.ColorTranslator.FromHtml(System.Convert.ToString(test));
                    }
					catch (Exception) { continue; }

                    ColorEntry entry = new ColorEntry();
                    // index advances only for accepted commands, so entries are numbered 0, 1, 2
                    // with no gaps even when commands in between are skipped.
                    index++;
                    entry.Index = index;
                    // The entry keeps its own copy of the command's values, not a reference to the
                    // source command.
                    CopyCommand(item, entry.SourceCommand);
                    entry.Color = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
                    // Label and Code are both taken from the title.
                    entry.Label = item.bar;
                    entry.Code = item.bar;
                    // Insert goes through InsertItem rather than SetItem, so two commands with the
                    // same colour both get entries.
                    sValue_List.Insert(index, entry);
				}
			}
			catch (Exception ex)
			{
				StartupBase.LogError(ex);
			}

			return sValue_List;
        }

		// source의 값을 target에 복사한다.
		public static void CopyCommand(Command source, Command target)
		{
			// Only fields of target change, never the instance itself, which lets
			// ColorEntry.SourceCommand keep handing out one object.
			target.menu_id = source.menu_id;
			target.menu_id0 = source.menu_id0;
			target.bar = source.bar;
			target.bar2 = source.bar2;
			target.nh_menu = source.nh_menu;
			target.procedure = source.procedure;
			target.picture = source.picture;
			target.Process_Pic = source.Process_Pic;
			target.Process_Pic2 = source.Process_Pic2;
			target.Process_Pic3 = source.Process_Pic3;
			target.Process_Pic4 = source.Process_Pic4;
			target.Color = source.Color;
			target.x86 = source.x86;
		}
	}

	/// <summary>
	/// 항목 Mouse event 정보 
	/// </summary>
	public class ItemMouseEventArgs : EventArgs
	{
		public ColorEntry                                Item;
		public bool                                      IsSelected;
		public System.Windows.Input.MouseEventArgs       MouseArgs;
        public ImageMap.HotSpotBounds HitInfo = default(ImageMap.HotSpotBounds);
    }

	/// <summary>
	/// Color 항목 정보를 관리하는 클래스.   
	/// </summary>
	public class ColorEntry 
	{
        #region Color 
        System.Windows.Media.Color color;

        public System.Windows.Media.Color Color
        {
            get { return color; }
            set { color = value; }
        }

        int index;
        public int Index
        {
            get { return index; }
            set { index = value; }
        }
        #endregion
        #region Title 
        string label;

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        string code;

        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        #endregion

        /// <summary>
        /// The entry owns this instance for its whole life. The setter overwrites its fields
        /// instead of replacing it, so a reference taken from the getter stays current. Passing
        /// null to the setter makes CopyCommand throw.
        /// </summary>
        Command command = new Command();

        public Command SourceCommand
        {
            get { return command; }
            set { CommandLoader.CopyCommand(value, command); }
        }

        public override string ToString()
        {
            return string.Format(StringTable.GetString(17653), this.Index, this.Color.R, this.Color.G, this.Color.B);
        }
    }
    /// <summary>
    /// Collection<T> 상속되는 클래스로 ColorEntry를 관리한다.  
    /// </summary>
    public class ColorEntryList : Collection<ColorEntry>
	{
		// 같은 Color가 있으면 true, 없으면 false
		public bool ContainsColor(System.Windows.Media.Color searchColor)
		{
            for (int i = 0; i < this.Count; i++)
            {
                ColorEntry ti = this.Items[i];
                System.Windows.Media.Color itemColor = ti.Color;
                // Color.Equals also compares alpha, so a colour that differs only in alpha counts
                // as absent here.
                if (itemColor.Equals(searchColor))
                    return true;
            }

			return false;  
		}

		/// <summary>
		/// Returns the first entry whose red, green and blue match, ignoring alpha. It can
		/// therefore find an entry that ContainsColor reports as absent.
		/// </summary>
		public ColorEntry FindByColor(System.Windows.Media.Color searchColor)
		{
            for (int i = 0; i < this.Count; i++)
            {
                ColorEntry ti = this.Items[i];
                if (MatchSearchValue(ti.Color, searchColor))
                {
                    return ti;
                }
            }

            return null;
		}

		private bool MatchSearchValue(System.Windows.Media.Color source, System.Windows.Media.Color dest)
		{
			if  (source.B == dest.B && source.G == dest.G && source.R == dest.R)
				return true;

			return false;
		}

		protected override void SetItem(int index, ColorEntry item)
		{
			// An assignment through the indexer is silently dropped when any entry already has an
			// equal colour, including the entry being replaced. For example, setting list[0] to a
			// new entry with list[0]'s own colour leaves list[0] unchanged.
			if (!ContainsColor(item.Color))
				base.SetItem(index, item);
		}
	}
}
