/*
 * Registration metadata for a driver class: name, ID, CLSID, current version and an ordered
 * version history. The host asks it for the versions still to apply and for the SQL script of each
 * version. Scripts are read from "<assembly folder>\<UpdatePath>\<version>.sql". The static
 * `OnRegister`/`OnUnRegister` hooks run during COM registration and mark the class as implementing
 * the `IBCustomDeviceClass` category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using TelnoLio.Addons.NDebug.Common;
using Jaldevan.Bastion.Com;
using Microsoft.Win32;
using BastionCommonConst;

namespace TelnoLio.Drivers.BaseDrv
{
	public class BaseDrvInfo : IBDriverInfo2
	{
		/// <summary>
		/// Static, so it is shared by every instance. Setting `DriverName` on any instance renames
		/// it for all of them, and the static registration hooks log with it.
		/// </summary>
		static string FDriverName = "";
		int FDriverID;
		System.Guid FDriverClassCLSID;
		/// <summary>
		/// Expected in ascending order. `GetVersionsHistory` returns the entries that follow the
		/// current version in this list.
		/// </summary>
		readonly List<string> FVersionHistoryList;
		string FVersion;
		string FUpdatePath;

		public BaseDrvInfo()
		{
			FDriverID = 0;
			FDriverClassCLSID = System.Guid.Empty;
			FUpdatePath = "Updates";
			FVersion = "0";
			FVersionHistoryList = new List<string>();
		}

		public string DriverName
		{
			get { return FDriverName; }
			set { FDriverName = value; }
		}

		public string UpdatePath
		{
			get { return FUpdatePath; }
			set { FUpdatePath = value; }
		}

		public string VERSION
		{
			get { return FVersion; }
			set { FVersion = value; }
		}

		public List<string> VersionHistoryList => FVersionHistoryList;

		public virtual int DRIVERID
		{
			get { return FDriverID; }
			set { FDriverID = value; }
		}

		public virtual System.Guid DriverClassCLSID
		{
			get { return FDriverClassCLSID; }
			set { FDriverClassCLSID = value; }
		}

		public virtual object GetScriptForVersion(string aVersion)
		{
            // For example, with `UpdatePath` = "Updates" and version "2.1", this gives "<work
            // path>\Updates\2.1.sql".
            var path = BaseDrvCommon.GetWorkPath() + "\\" + FUpdatePath + "\\" + aVersion + ".sql";
            var lResult = "";

			if (File.Exists(path))
			{
				lResult = File.ReadAllText(path);
				// Round-trips the text through code page 1251. Characters with no 1251 equivalent
				// come back as replacement characters.
				byte[] U = Encoding.Unicode.GetBytes(lResult);
				Encoding w = Encoding.GetEncoding(1251);
				byte[] B = Encoding.Convert(Encoding.Unicode, w, U);
				lResult = w.GetString(B);
			}
			else
				NDebugCommon.OutputDebugEvent(NDebugColor.DEVL, "BaseDrvInfo.GetScriptForVersion(aVersion=" + aVersion + "), path=" + path + " Ошибка: файл не найден", FDriverName);

			// Returns an empty string both when the file is missing and when it is empty.
			return lResult;
		}

		public virtual object GetVersionsHistory(string aCurrentVersions)
		{
			string[] lResult = new string[0];

			// "-1" means no version is installed yet, so the whole history is returned.
			if (aCurrentVersions == "-1") //выдаем всю историю
			{
				lResult = new string[FVersionHistoryList.Count];
				FVersionHistoryList.CopyTo(lResult);
			}
			else
			{
				// The match is exact. For the history ["1","2","3"] and current "2", this yields
				// ["3"]. A version not in the list, or the last version, yields an empty array.
				int i = FVersionHistoryList.FindIndex(p => p == aCurrentVersions);
				if (i != -1)
				{
					lResult = new string[FVersionHistoryList.Count - i - 1];
					FVersionHistoryList.CopyTo(i + 1, lResult, 0, lResult.Length);
				}
			}

			return lResult;
		}

		public virtual string Version()
		{
			return FVersion;
		}

		[ComRegisterFunction]
		public static void OnRegister(Type t)
		{
			Guid id = t.GUID;

			try
			{
				Guid guiCategory = typeof(IBCustomDeviceClass).GUID;
				// Creates "CLSID\{id}\Implemented Categories\{category}", which marks the class as
				// belonging to the `IBCustomDeviceClass` category.
				Registry.ClassesRoot.CreateSubKey("CLSID\\" + id.ToString("B") + "\\" + "Implemented Categories" + "\\" + guiCategory.ToString("B"));
			}
			catch (Exception e)
			{
				NDebugCommon.OutputDebugEvent(NDebugColor.DEVL, "Ошибка OnRegister(GUID=" + id.ToString("B") + "): " + e.Message + " source: " + e.Source, FDriverName);
			}
		}

		[ComUnregisterFunction]
		public static void OnUnRegister(Type t)
		{
			Guid id = t.GUID;

			try
			{
				// Deletes the whole "Implemented Categories" key with its category subkeys,
				// including categories added by others; a missing key is only logged.
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + id.ToString("B") + "\\" + "Implemented Categories");
			}
			catch (Exception e)
			{
				NDebugCommon.OutputDebugEvent(NDebugColor.DEVL, "Ошибка OnUnRegister(GUID=" + id.ToString("B") + "): " + e.Message + " source: " + e.Source, FDriverName);
			}
		}
	}
}
