/*
 * Supporting types for the configuration form. Tree and list view subclasses apply the Explorer
 * theme whenever their window handle is created. A property grid subclass maps Shift+Insert and
 * Ctrl+Insert to paste and copy, and keeps the selected row after Refresh. TDrvsNodeData loads
 * cloned logic devices of one driver into device nodes when it is constructed. The two plain
 * holders carry data between form code and menus.
 */
using Jaldevan.Bastion.Com;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using BastionCommonConst;

namespace DriverConfig
{
    public class TAddingElementFromMenu
    {
        /// <summary>
        /// Both fields start empty: a count of 0 and no XML node.
        /// </summary>
        public int MaxCount = 0;
        public XmlNode Node = null;
    }

    public class TParamAsNode
    {
        // Исходный драйвер
        public readonly TDeviceNodeData Node;
        // Параметер
        public readonly TParam Param;
        // Дерево выбора значения             
        public TDeviceNodeData ValueNode;        
        
        
        public TParamAsNode(TDeviceNodeData ANode, TParam AParam, TDeviceNodeData AValueNode)
        {
            Node = ANode;
            Param = AParam;
            ValueNode = AValueNode;
        }

        
    }

    public class TTreeViewEx : TreeView
    {
        protected override void OnHandleCreated(EventArgs e)
        {
            // Setting the theme in OnHandleCreated means it is applied again whenever the
            // control's handle is recreated.
            PInvoke.NativeMethods.SetWindowTheme(Handle, "Explorer", null);
            base.OnHandleCreated(e);
        }
    }

    public class TListViewEx : ListView
    {
        protected override void OnHandleCreated(EventArgs e)
        {
            PInvoke.NativeMethods.SetWindowTheme(Handle, "Explorer", null);
            base.OnHandleCreated(e);
        }
    }

    public class TPropertyGridEx : PropertyGrid
    {
        protected override bool ProcessCmdKey(ref Message AMsg, Keys AKeyData)
        {
            // The flags LButton|MButton|Back|Space add up to the Insert key code, so this matches
            // Shift+Insert and sends Ctrl+V. The next check turns Ctrl+Insert into Ctrl+C.
            if (AKeyData == (Keys.Shift | Keys.LButton | Keys.MButton | Keys.Back | Keys.Space))
            {
                AMsg.WParam = IntPtr.Zero;
                SendKeys.SendWait("^{v}");
            }
            if (AKeyData == (Keys.Control | Keys.LButton | Keys.MButton | Keys.Back | Keys.Space))
            {
                AMsg.WParam = IntPtr.Zero;
                SendKeys.SendWait("^{c}");
            }

            // The key goes on up to the form, which handles Escape, Ctrl+S and Ctrl+Q; normal key
            // handling still runs after the substitution.
            return base.ProcessCmdKey(ref AMsg, AKeyData);
        }

        /// <summary>
        /// True only while Refresh restores the selection; it stops OnSelectedGridItemChanged from
        /// raising the event for that change.
        /// </summary>
        private bool FReselecting;

        /// <summary>
        /// Mono's Refresh rebuilds the rows and selects the first one; the row that was selected
        /// is selected again, without the event. On .NET the selection stays and nothing changes.
        /// </summary>
        public override void Refresh()
        {
            string LLabel = SelectedGridItem?.Label;
            base.Refresh();
            GridItem LRoot = SelectedGridItem;
            while (LRoot?.Parent != null)
                LRoot = LRoot.Parent;
            // The row is searched for by label from the root, depth first, so when labels repeat
            // the first match wins.
            GridItem LItem = LRoot == null ? null : FindItem(LRoot, LLabel);
            if (LItem == null || LItem == SelectedGridItem)
                return;
            FReselecting = true;
            SelectedGridItem = LItem;
            FReselecting = false;
        }

        /// <summary>
        /// Recursive depth-first search that returns the item itself when its label matches, then
        /// the first match among its children, or null.
        /// </summary>
        private static GridItem FindItem(GridItem AItem, string ALabel)
        {
            if (AItem.Label == ALabel)
                return AItem;
            foreach (GridItem LChild in AItem.GridItems)
            {
                GridItem LFound = FindItem(LChild, ALabel);
                if (LFound != null)
                    return LFound;
            }
            return null;
        }

        protected override void OnSelectedGridItemChanged(SelectedGridItemChangedEventArgs e)
        {
            if (!FReselecting)
                base.OnSelectedGridItemChanged(e);
        }
    }

    /// <summary>
    /// A list of device nodes for one driver. It is filled once, in the constructor, and is empty
    /// when no core is given.
    /// </summary>
    public class TDrvsNodeData: List<TDeviceNodeData>
    {
        private readonly Jaldevan.Bastion.Com.IBCore FCore;
        public readonly int DrvID;
        private readonly ConfigForm FMainForm;
        private readonly XmlDocument FFullTemplate;
        
        public TDrvsNodeData(ConfigForm AMainForm, Jaldevan.Bastion.Com.IBCore ACore, int ADrvID, XmlDocument AFullTemplate, CancellationToken ACancel)
        {
            FCore = ACore;
            DrvID = ADrvID;
            FMainForm = AMainForm;
            FFullTemplate = AFullTemplate;
            GetData(ACancel);
        }

        private void GetData(CancellationToken ACancel)
        {
            // With a null core, GetData does nothing and the list stays empty.
            if (FCore != null)
            {
                try
                {
                    TelnoLio.Bastion.IKDv2.IBUnknownList LD = FCore.DeviceManager.LogicDeviceListByDriverID(DrvID) as TelnoLio.Bastion.IKDv2.IBUnknownList;
                    // The driver's logic devices are cloned with client and Tlx parts excluded
                    // before they are wrapped.
                    LD = (FCore.DeviceManager as TelnoLio.Bastion.IKDv2.IBDeviceManager2).CloneLogicDevices(LD, TelnoLio.Bastion.IKDv2.Devices.CloneFlags.CloneNoClient | TelnoLio.Bastion.IKDv2.Devices.CloneFlags.CloneNoTlx);
                    for (int i = 0; i < LD.Count; i++)
                    {
                        IBSubDevice aDevice = LD[i] as IBSubDevice;
                        TDeviceNodeData AItem;
                        // Each device is built from the first child of the full template's root
                        // element.
                        AItem = new TDeviceNodeData(FMainForm, null, aDevice, FFullTemplate.DocumentElement.ChildNodes[0], ACancel, false, -1, "", false);

                        //				Находим соответствущую группу ГУО в регуляторе
                        AItem.OPSGroupInfo = (FCore as TelnoLio.Bastion.IKDv2.IBCore2).OPSGroupConfig.GetDriverInstHWGroupInfo(AItem.BSubDevice.DeviceNo);
                        //				Заполняем характеристики драйвера
                        Add(AItem);
                        // Requires a TemplateVersion attribute on the template root; any exception
                        // in this loop is logged, leaving the list partly filled.
                        FMainForm.AddParam(AItem.Params, "Версия шаблона", FFullTemplate.DocumentElement.Attributes["TemplateVersion"].Value, "");
                    }
                }
                catch (Exception ex)
                {
                    BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка загрузки устройств драйвера " + DrvID + ": " + ex.Message);
                }
            }
        }
    }
}
