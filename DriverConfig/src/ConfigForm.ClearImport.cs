/*
 * Resets the selected device of the configuration tree. After the user confirms, the link handler
 * removes non-default child devices, deletes the polling groups after the first, and sets
 * parameters back to their defaults. It then rebuilds the property grid, the child frame and both
 * group lists. RecursiveClearAll works bottom-up, and SetParamToDefaultValue takes each reset
 * value from the parameter's XML attributes.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using TelnoLio.Bastion.IKDv2.OPSGroup;
using TelnoLio.Bastion.IKDv2;

using System.Xml.Serialization;
using System.Globalization;

namespace DriverConfig 
{
	public sealed partial class ConfigForm : System.Windows.Forms.Form, IExtConfigAsyncCallback
	{
		private void ImportClearLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			if (MessageBox.Show(@"Очистить текущую конфигурацию устройства """ + TreeView.SelectedNode.Text + @""" и всех дочерних устройств?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
				return;

			TDeviceNodeData ASelectedNode = TreeView.SelectedNode.Tag as TDeviceNodeData;

			TreeView.BeginUpdate();
			try
			{
				// Walking from the last index down keeps the remaining indices valid as children
				// remove themselves from the node.
				for (int i = ASelectedNode.Count - 1; i >= 0; i--)
					RecursiveClearAll(ASelectedNode[i], ASelectedNode[i].TreeNode);
			}
			finally
			{
				TreeView.EndUpdate();		
			}

			UpdateChildsFromSelectedNode();

			//удаление групп опроса
			IBHWOPSGroupInfo AOPSGroupInfo = ASelectedNode.Driver.OPSGroupInfo;
			if (AOPSGroupInfo != null)
			{
				// Index 0 is kept, so with three groups indices 2 and 1 are deleted and one
				// remains; Driver.IsChanged is set only if at least one group was deleted.
				for (int i = AOPSGroupInfo.HWOPSGroupList.Count - 1; i >= 1; i--)//первую группу не удаляем (первую "удобнее писать"!)
				{
					AOPSGroupInfo.HWOPSGroupList.DeleteGroup(AOPSGroupInfo.HWOPSGroupList[i]);
					ASelectedNode.Driver.IsChanged = true;
				}
			}

			// Выставляем параметры устройства на дефолтные значения
			for (int i = 0; i < ASelectedNode.Params.Count; i++)
				SetParamToDefaultValue(ASelectedNode.Params[i]);

			ASelectedNode.IsChanged = true;

			TDynamicObject AObj = new TDynamicObject(this);

			GetParamsData(AObj, ASelectedNode);

			PropertyGrid.SelectedObject = AObj;
			PropertyGrid.Site = AObj.GetSite();

			ShowChildOnRightFrame();

			// Доступные устройства
			FillAvailableDevicesFromGroup(ASelectedNode, null);

			//
			//Устройства, добавленные в группу
			//
			GroupSelectedListBox.BeginUpdate();
			try
			{
				GroupSelectedListBox.Items.Clear();

				for (int i = 0; i < ASelectedNode.GroupedList.Count; i++)
					GroupSelectedListBox.Items.Add(ASelectedNode.GroupedList[i]);
			}
			finally
			{
				GroupSelectedListBox.EndUpdate();
			}

			OnChangedData();
		}

		private void RecursiveClearAll(TDeviceNodeData ADevice, TreeNode ATreeNode)
		{
			// Children are cleared before their parent, so a removed device has no descendants
			// left; a child without a tree node is skipped.
			for (int i = ADevice.Count - 1; i >= 0; i--)
				if (ADevice[i].TreeNode != null)
					RecursiveClearAll(ADevice[i], ADevice[i].TreeNode);

			//удаляемые дочерние элементы
			if (!ADevice.ParsedElement.IsDefaultNode)
			{
				ADevice.Parent.IsChanged = true;

				// Group membership and parameter references are dropped before the data node and
				// its tree node go away.
				RecurseDeleteDeviceWithChildsFromGroups(ADevice);

				DeleteDeviceFromParams(ADevice);

				ADevice.Remove();
				ATreeNode.Remove();
			}
		}

		private void SetParamToDefaultValue(TParam AParam, bool AIsNameResetToo = false)
		{
			// Address, DevType and, unless AIsNameResetToo is true, Name keep their values, as
			// does any parameter without a Type attribute.
			if (AParam.ID == "Address" || AParam.ID == "DevType")
				return;

			if (!AIsNameResetToo && AParam.ID == "Name")
				return;

			if (AParam.XMLNode.Attributes == null || AParam.XMLNode.Attributes["Type"] == null)
				return;

			if (AParam.XMLNode.Attributes["Default"] != null)
			{
				AParam.Value = AParam.XMLNode.Attributes["Default"].Value;

				// A float Default of "1,5" becomes "1.5" when the current culture's decimal
				// separator is ".".
				if (AParam.XMLNode.Attributes["Type"].Value.ToLower() == "float")//костыль!
					AParam.Value = AParam.Value.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
			}
			else
			{
				// Without a Default, text-like types become empty, numeric and list types "0", and
				// bool "false"; other types keep their value.
				switch(AParam.XMLNode.Attributes["Type"].Value.ToLower())
				{
					case "string":
					case "pass":
					case "filepath":
					case "dirpath":
					case "calc": AParam.Value = "";
						break;
				
					case "int":
					case "float":
					case "list":
					case "devicelist":
						AParam.Value = "0";
						break;
					
					case "bool": AParam.Value = "false"; break;
				}
			}
		}

		private void TreeView_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			// While a property holds edit focus, the tree selection cannot change.
			if (FFocusLockedProperty != null)
				e.Cancel = true;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	}
}
