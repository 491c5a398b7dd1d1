/*
 * Static helpers shared by the driver base classes. `GetWorkPath` finds the folder of the running
 * driver assembly, and `BaseDrvInfo` uses it to locate update scripts. `GetChildsRecursive` walks
 * a sub-device tree depth-first and collects devices whose type is in a given set. `BaseDrvInst`
 * uses that walk to bind devices to a license.
 */
using BastionCommonConst;
using TelnoLio.Addons.NDebug.Common;
using TelnoLio.Bastion.IKDv2;
using Jaldevan.Bastion.Com;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TelnoLio.Drivers.BaseDrv
{
    public static class BaseDrvCommon
    {
        /// <summary>
        /// Возвращает путь к каталогу текущей сборки запущенного модуля.
        /// </summary>
        public static string GetWorkPath()
        {
            try
            {
                var path = Assembly.GetExecutingAssembly().Location;
                // Strips the trailing "\Name.dll", for example "C:\Drv\Foo.dll" becomes "C:\Drv".
                // The match is case-sensitive, so a file name that differs in case from the
                // assembly name is left in the path.
                path = path.Replace("\\" + Assembly.GetExecutingAssembly().GetName().Name + ".dll", "");
                return path;                
            }
            catch (Exception e)
            {
                NDebugCommon.OutputDebugEvent(NDebugColor.DEVL, "BaseDrvInfo.GetWorkPath: " + e.Message + ", source: " + e.Source, "");
                // An empty result makes callers build a path relative to the current directory.
                return "";
            }
        }

        /// <summary>
        /// Поиск дочерних элементов объекта-драйвера по указанным типам элементов.
        /// </summary>
        public static List<IBSubDevice> GetChildsRecursive(IBSubDevice aChild, System.Array aDevTypes)
        {
            List<IBSubDevice> lResult = new List<IBSubDevice>();
            // The starting device itself is included when its type is in the set. Results come out
            // in depth-first pre-order.
            if (Array.IndexOf(aDevTypes, aChild.DevType) != -1)
                lResult.Add(aChild);

            // Recurses into every child regardless of type, so matches are found at any depth
            // under non-matching parents.
            for (int i = 0; i <= (aChild.Childs as IBUnknownList).Count - 1; i++)
            {
                IBSubDevice lSubDev = (aChild.Childs as IBUnknownList)[i] as IBSubDevice;
                lResult.AddRange(GetChildsRecursive(lSubDev, aDevTypes));
            }

            return lResult;
        }
    }
}
