/*
 * Event handlers and helpers for a form that edits a tree of device nodes. They cover toolbar and
 * menu actions, tree selection and hints, and checking property-grid edits. When an edited value
 * fails a check, FFocusLockedProperty is set; CheckParamOnError then marks that grid field with an
 * error icon and disables the tree, toolbar and other tabs until the value passes or
 * SetOldValueParam restores it. Each accepted edit sets IsChanged on its TDeviceNodeData, and
 * IsTreeChanged walks FTree to decide whether closing prompts. Saving runs inside a TWaitForm that
 * gets FCore, FTree and FParamAsNodeList, and SaveAllParamsAsNodes resolves device references
 * recorded before their SDN was known.
 */
using BastionCommonConst;
using TelnoLio;
using Jaldevan.Bastion.Com;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace DriverConfig
{
	public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
	{
		#region События

		#region Формы
		/// <summary>
		/// The clicked toolbar button holds a ContextMenu in its Tag; the menu opens at the tool
		/// strip's left edge, just below its bottom.
		/// </summary>
		void AddNodesClick(object sender, EventArgs e)
		{
			ToolStripButton AToolStripButton = sender as ToolStripButton;

			ContextMenu ContextMenu = (ContextMenu)AToolStripButton.Tag;
			ContextMenu.Show(ToolStrip, new Point(ToolStrip.Left, ToolStrip.Top + ToolStrip.Height));
		}

		/// <summary>
		/// Shared by classic MenuItem and ToolStripItem senders, both of which carry a
		/// TAddingElementFromMenu in Tag. The element's XML node and maximum count are passed to
		/// the multiple-add dialog.
		/// </summary>
		void AddNodeClickFromMenu(object sender, EventArgs e)
		{
			TAddingElementFromMenu AddingElementFromMenu;
			MenuItem mi = sender as MenuItem;
			if (mi != null)
				AddingElementFromMenu = (TAddingElementFromMenu)mi.Tag;
			else
				AddingElementFromMenu = (TAddingElementFromMenu)(sender as ToolStripItem).Tag;

			ShowMultipleAddForm(AddingElementFromMenu.Node, AddingElementFromMenu.MaxCount);
		}

		/// <summary>
		/// Depth-first check over the node tree, stopping at the first parameter whose XML node has
		/// IsRequired="true" (any case) and whose value is exactly "". An empty collection yields
		/// true. bool.Parse throws if the attribute is neither true nor false.
		/// </summary>
		bool AllNodesParamRequiredOK(TreeNodeCollection ANodes)
		{
			for (int i = 0; i < ANodes.Count; i++)
			{
				List<TParam> Params = ((TDeviceNodeData)ANodes[i].Tag).Params;
				for (int j = 0; j < Params.Count; j++)
				{
					bool IsRequired = false;
					if (Params[j].XMLNode != null && Params[j].XMLNode.Attributes != null && Params[j].XMLNode.Attributes["IsRequired"] != null)
						IsRequired = bool.Parse(Params[j].XMLNode.Attributes["IsRequired"].Value.ToLower());

					// Only "" counts as missing; a whitespace or null value passes.
					if (IsRequired && Params[j].Value == "")
						return false;
				}

				bool Result = AllNodesParamRequiredOK(ANodes[i].Nodes);
				if (!Result)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Shown modally; MainForm gives the dialog a way back into this form.
		/// </summary>
		void ShowMultipleAddForm(XmlNode ANode, int AMaxCount)
		{
			MultipleAddForm MultipleAddForm = new MultipleAddForm()
			{
				MainForm = this,
				Node = ANode,
				MaxCount = AMaxCount
			};
			MultipleAddForm.ShowDialog();
		}

		/// <summary>
		/// Only two levels are expanded, the roots and their direct children; deeper nodes keep
		/// their current state.
		/// </summary>
		public void ExpandNodes()
		{
			for (int i = 0; i < TreeView.Nodes.Count; i++)
			{
				TreeView.Nodes[i].Expand();
				for (int j = 0; j < TreeView.Nodes[i].Nodes.Count; j++)
					TreeView.Nodes[i].Nodes[j].Expand();
			}
		}
		#endregion

		#region Инструментарий и меню
		/// <summary>
		/// If the selected node has children and IsChildDeleting allows it, the user is asked about
		/// deleting all contents and true is passed to the Delete operation. Otherwise the prompt
		/// names just the node and false is passed. The deletion itself runs inside TWaitForm.
		/// </summary>
		void DelNodesButton_Click(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
			{
				TDeviceNodeData DeviceNodeData = TreeView.SelectedNode.Tag as TDeviceNodeData;
				if (DeviceNodeData.Count > 0 && IsChildDeleting(DeviceNodeData))
				{
					if (MessageBox.Show("Удалить всё содержимое \"" + TreeView.SelectedNode.Text + "\"?", Text,
						MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
						new TWaitForm(this, TLongOperationID.Delete, new object[] { true }).ShowDialog();
				}
				else
					if (MessageBox.Show("Удалить \"" + TreeView.SelectedNode.Text + "\"?", Text, MessageBoxButtons.YesNo,
						MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
						new TWaitForm(this, TLongOperationID.Delete, new object[] { false }).ShowDialog();
			}
		}

		void SaveAllButton_Click(object sender, EventArgs e)
		{
			SaveAllWithResult();
		}

		/// <summary>
		/// Returns false only when required parameters are empty and the user declines to save
		/// anyway. Otherwise it runs the Save operation modally and returns true once the wait form
		/// closes; nothing here inspects how the save went. ClosingForm uses this result.
		/// </summary>
		bool SaveAllWithResult()
		{
			if (!AllNodesParamRequiredOK(TreeView.Nodes))
				if (MessageBox.Show("В конфигурации присутствуют обязательные, но незаполненные параметры устройств. Рекомендуется исправить" +
					" конфигурацию во избежание некорректной работы драйвера." + Environment.NewLine + "Всё равно сохранить?",
					Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
					MessageBoxDefaultButton.Button1) == DialogResult.No)
					return false;
			// The Save operation receives these three objects by position, so their order matters.
			object[] AMessage = { FCore, FTree, FParamAsNodeList };
			new TWaitForm(this, TLongOperationID.Save, AMessage).ShowDialog();

			return true;
		}

		/// <summary>
		/// Handles each recorded device-list parameter whose value is "-1". It copies in the
		/// referenced device's current SDN, re-serialises the owning node's parameters, marks that
		/// node changed and collects its driver once. Each collected driver's subdevice is then
		/// saved through DeviceManager. For example, two such entries on nodes under the same
		/// driver cause one SaveSubDevice call.
		/// </summary>
		public void SaveAllParamsAsNodes()
		{
			List<TDeviceNodeData> DevList = new List<TDeviceNodeData>();
			for (int i = 0; i < FParamAsNodeList.Count; i++)
			{
				if (FParamAsNodeList[i].Param.Value == "-1")
				{
					FParamAsNodeList[i].Param.Value = FParamAsNodeList[i].ValueNode.BSubDevice.SDN.ToString();

					FParamAsNodeList[i].Node.SaveXMLParams();
					FParamAsNodeList[i].Node.IsChanged = true;
					if (!DevList.Contains(FParamAsNodeList[i].Node.Driver))
						DevList.Add(FParamAsNodeList[i].Node.Driver);
				}
			}
			// The list is emptied in full, including entries whose value was already a real SDN.
			FParamAsNodeList.Clear();
			for (int i = 0; i < DevList.Count; i++)
				FCore.DeviceManager.SaveSubDevice(DevList[i].BSubDevice);

			// Clearing every flag after the save makes IsTreeChanged report false until the next
			// edit.
			for (int i = 0; i < FTree.Count; i++) 
				SetUnchangedToDeviceWithChilds(FTree[i]);
		}

		/// <summary>
		/// Visits only the descendants of the node passed in; that node's own parameters are not
		/// saved here. Only nodes with IsChanged set are written.
		/// </summary>
		public void RecurseSaveParams(TDeviceNodeData ADeviceNodeData)
		{
			for (int i = 0; i < ADeviceNodeData.Count; i++)
			{
				if (ADeviceNodeData[i].IsChanged)
					ADeviceNodeData[i].SaveXMLParams();
				RecurseSaveParams(ADeviceNodeData[i]);
			}
		}

		/// <summary>
		/// Same traversal as RecurseSaveParams, but writes groups instead of parameters.
		/// </summary>
		public void RecurseSaveGroups(TDeviceNodeData ADeviceNodeData)
		{
			for (int i = 0; i < ADeviceNodeData.Count; i++)
			{
				if (ADeviceNodeData[i].IsChanged)
					ADeviceNodeData[i].SaveGroups();
				RecurseSaveGroups(ADeviceNodeData[i]);
			}
		}

		/// <summary>
		/// Clears the flag on the node and on its whole subtree.
		/// </summary>
		public void SetUnchangedToDeviceWithChilds(TDeviceNodeData ADeviceNodeData)
		{
			ADeviceNodeData.IsChanged = false;
			for (int i = 0; i < ADeviceNodeData.Count; i++)
				SetUnchangedToDeviceWithChilds(ADeviceNodeData[i]);
		}

		/// <summary>
		/// The default button is No, because a rollback discards every unsaved change.
		/// </summary>
		void ReloadButton_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show("Вы уверены, что хотите отменить все изменения?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button2) == DialogResult.Yes)
				RollbackAll();
		}

		/// <summary>
		/// With a selection, only that subtree is fully expanded; without one, the whole tree is.
		/// </summary>
		void ExpandButton_Click(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
				TreeView.SelectedNode.ExpandAll();
			else
				TreeView.ExpandAll();
		}

		/// <summary>
		/// Collapses only the selected node; nothing happens without a selection.
		/// </summary>
		void CollapseButton_Click(object sender, EventArgs e)
		{
			if (TreeView.SelectedNode != null)
				TreeView.SelectedNode.Collapse();
		}

		void CloseButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Returns whether closing may go on, and asks only when something changed. Yes closes only
		/// if SaveAllWithResult returns true; No closes without saving; Cancel keeps the form open.
		/// </summary>
		bool ClosingForm()
		{
			if (IsTreeChanged())
				switch (MessageBox.Show("Сохранить изменения в конфигураторе перед выходом?" , Text,
					MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
				{
					case DialogResult.Yes:
						{
							if (SaveAllWithResult())
								return true;
							else
								return false;
						}

					case DialogResult.No:
						break;

					case DialogResult.Cancel:
						return false;
				}

			return true;
		}
		#endregion

		#region Дерево
		/// <summary>
		/// Clicking any node selects it and attaches the tree context menu, so a right-click menu
		/// acts on the node under the mouse.
		/// </summary>
		void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			TreeView.SelectedNode = e.Node;
			TreeView.SelectedNode.ContextMenuStrip = TreeContextMenu;
		}

		/// <summary>
		/// Pre-order search that returns true at the first node with IsChanged set, skipping the
		/// rest of the subtree.
		/// </summary>
		public bool IsNodeChangeExists(TDeviceNodeData ANode)
		{
			bool IsChanged = ANode.IsChanged;
			if (!IsChanged)
				for (int i = 0; i < ANode.Count; i++)
				{
					IsChanged = IsNodeChangeExists(ANode[i]);
					if (IsChanged)
						break;
				}
			return IsChanged;
		}

		/// <summary>
		/// FTree is null before a configuration is loaded; the result is then false, so closing
		/// does not prompt.
		/// </summary>
		bool IsTreeChanged()
		{
			if (FTree != null)
				for (int i = 0; i < FTree.Count; i++)
					if (IsNodeChangeExists(FTree[i]))
						return true;
			return false;
		}

		/// <summary>
		/// Enables Save and Reload after an edit; OnActualizeData disables them again.
		/// </summary>
		public void OnChangedData()
		{
			SaveAllButton.Enabled = true;
			ReloadButton.Enabled = true;
		}

		public void OnActualizeData()
		{
			SaveAllButton.Enabled = false;
			ReloadButton.Enabled = false;
		}
		#endregion

		#region Подсказки в статусбаре
		/// <summary>
		/// The sender must be a ToolStripButton or a ToolStripSplitButton; the latter does not
		/// derive from the former, so it needs its own cast.
		/// </summary>
		void ToolStrip_ShowHint(object sender, EventArgs e)
		{
			ToolStripButton Button = sender as ToolStripButton;
			if (Button != null)
				StatusLabel.Text = Button.ToolTipText;
			else StatusLabel.Text = ((ToolStripSplitButton)sender).ToolTipText;
		}

		/// <summary>
		/// Shows the hovered node's description; the Tag must hold a TDeviceNodeData.
		/// </summary>
		void TreeView_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
		{
			StatusLabel.Text = (e.Node.Tag as TDeviceNodeData).Description;
		}

		void HideHint(object sender, EventArgs e)
		{
			StatusLabel.Text = String.Empty;
		}
		#endregion

		#region Сетка
		/// <summary>
		/// Checks and applies one property-grid edit to the selected node. Any failed check stores
		/// the grid item in FFocusLockedProperty, and CheckParamOnError at the end shows the error
		/// state. A duplicate address or duplicate unique value returns early without writing.
		/// Otherwise the value is checked for format, then for range or length, and is applied only
		/// if nothing locked it.
		/// </summary>
		void PropertyGrid_PropertyValueChanged(object AObject, PropertyValueChangedEventArgs e)
		{
			// Set when any parameter of the node has a conditional IsVisible rule; it triggers the
			// grid rebuild at the end.
			bool HasVisibilityCondition = false;
			if (TreeView.SelectedNode != null)
			{
				// Clears the previous lock; each failed check below sets it again.
				FFocusLockedProperty = null;
				TDeviceNodeData DeviceNodeData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				TParam Param;

				#region Проверка параметра на правильность ввода
				// Device type and address are not entries in Params, so temporary TParam objects
				// stand for them in the checks below.
				if (e.ChangedItem.PropertyDescriptor.Name == "Тип устройства")
					Param = new TParam("DevType", "", "Тип устройства");
				else
					if (e.ChangedItem.PropertyDescriptor.Name == "Address")
					{
						Param = new TParam("Address", "", "Адрес");

						string AddressChangeStr = "false";
						if (DeviceNodeData.ParsedElement.XMLNode != null && 
							DeviceNodeData.ParsedElement.XMLNode.Attributes != null && 
							DeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"] != null)
							AddressChangeStr = DeviceNodeData.ParsedElement.XMLNode.Attributes["AddressChange"].Value;
						// The 1..99 range check runs only when the element's AddressChange
						// attribute is "int"; MinAddr and MaxAddr attributes override the
						// defaults, a non-numeric attribute throws from Int32.Parse, and a
						// non-numeric entered value locks the field like one out of range.
						if ((Param.ID == "Address") && (AddressChangeStr == "int"))
						{
							int MinAddr = 1;
							int MaxAddr = 99;
							if (DeviceNodeData.ParsedElement.XMLNode != null && DeviceNodeData.ParsedElement.XMLNode.Attributes != null)
							{
								if (DeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"] != null)
									MinAddr = Int32.Parse(DeviceNodeData.ParsedElement.XMLNode.Attributes["MinAddr"].Value);
								if (DeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"] != null)
									MaxAddr = Int32.Parse(DeviceNodeData.ParsedElement.XMLNode.Attributes["MaxAddr"].Value);
							}

							if (!Int32.TryParse(e.ChangedItem.Value.ToString(), out int Addr) || (Addr > MaxAddr) || (Addr < MinAddr))
								FFocusLockedProperty = PropertyGrid.SelectedGridItem;
						}

						// Addresses must be unique among siblings, compared as text. For example,
						// if a sibling has address 5, entering "5" locks the field and returns
						// before anything is written.
						foreach (TDeviceNodeData Item in DeviceNodeData.Parent)
							if (Item != DeviceNodeData)
								if (Item.Addr.ToString() == e.ChangedItem.Value.ToString())
								{
									FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									CheckParamOnError(false);
									return;
								}
					}
					else Param = GetParamByID(e.ChangedItem.PropertyDescriptor.Name);

				// Parameters marked IsUnique="true" must not match the value of the same parameter
				// ID on any sibling, compared as text.
				if (Param != null && Param.XMLNode != null && Param.XMLNode.Attributes["IsUnique"] != null &&
					Param.XMLNode.Attributes["IsUnique"].Value.ToLower() == "true")
				{
					foreach (TDeviceNodeData Item in DeviceNodeData.Parent)
						if (Item != DeviceNodeData)
							foreach (TParam Param1 in Item.Params)
								if (Param1.ID == Param.ID && Param1.Value == e.ChangedItem.Value.ToString())
								{
									FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									CheckParamOnError(false);
									return;
								}
				}
				#endregion

				#region Запись, если есть изменение
				// A List<TDeviceNodeData> value from a device-list editor always enters this
				// block.
				if (Param != null && (e.ChangedItem.Value.ToString() != Param.Value || e.ChangedItem.Value.ToString() != DeviceNodeData.Name ||
					e.ChangedItem.Value.ToString() != TreeView.SelectedNode.Text) || e.ChangedItem.Value is List<TDeviceNodeData>)
				{
					// Without a Type attribute the value is treated as "string"; the type is
					// lower-cased before matching.
					string ValueType = "string";
					if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Type"] != null)
						ValueType = Param.XMLNode.Attributes["Type"].Value.ToLower();
					#region Проверка на правильность ввода
					// First pass, format only: int and float must parse, and non-empty file and
					// directory paths must exist. An ArgumentException from invalid path
					// characters locks the field too.
					switch (ValueType)
					{
						case "int":
							{
								int Ivalue;
								if (!Int32.TryParse(e.ChangedItem.Value.ToString(), out Ivalue))
									FFocusLockedProperty = PropertyGrid.SelectedGridItem;
								break;
							}

						case "float":
							{
								float Fvalue;
								if (!float.TryParse(e.ChangedItem.Value.ToString(), out Fvalue))
									FFocusLockedProperty = PropertyGrid.SelectedGridItem;
								break;
							}

						case "filepath":
							{
								string str = e.ChangedItem.Value.ToString();
								if (str.Length > 0)
									try
									{
										if (!File.Exists(str))
											FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									}
									catch (ArgumentException)
									{
										FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									}
								break;
							}

						case "dirpath":
							{
								string str = e.ChangedItem.Value.ToString();
								if (str.Length > 0)
								{
									// Only the local copy gets a trailing separator before
									// Directory.Exists; the stored value keeps what the user
									// typed. For example, "C:\data" is checked as "C:\data\".
									if (str[str.Length - 1] != Path.DirectorySeparatorChar)
										str += "" + Path.DirectorySeparatorChar;
									try
									{
										if (!Directory.Exists(str))
											FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									}
									catch (ArgumentException)
									{
										FFocusLockedProperty = PropertyGrid.SelectedGridItem;
									}
								}
								break;
							}
					}
					// Runs only when the format pass succeeded, so the Int32.Parse and float.Parse
					// calls below get parseable text.
					if (FFocusLockedProperty == null)
					{
						switch (ValueType)
						{
							// Length limits for text-like types. Min comes from the attribute and
							// becomes 1 when it is 0 and IsRequired is "true". Max defaults to 255
							// and is raised to at least 1. An unparseable Max leaves 0 from
							// TryParse, which this turns into 1. Example: a required field with no
							// Min or Max rejects "" (0 < 1) and any 256-character value.
							case "string": case "pass": case "filepath": case "dirpath": case "calc":
								{
									int Min = 0;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null)
									{
										if (Param.XMLNode.Attributes["Min"] != null)
											Int32.TryParse(Param.XMLNode.Attributes["Min"].Value, out Min);
										if (Min == 0 && Param.XMLNode.Attributes["IsRequired"] != null &&
											Param.XMLNode.Attributes["IsRequired"].Value.ToLower() == "true")
											Min = 1;
									}

									int Max = 255;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Max"] != null)
										Int32.TryParse(Param.XMLNode.Attributes["Max"].Value, out Max);
									if (Max < 1)
										Max = 1;

									int ValueLength = e.ChangedItem.Value.ToString().Length;
									// "pass" values arrive encrypted, so the limits apply to the
									// decrypted text length.
									if (ValueType == "pass")
										ValueLength = TEncryptorDecryptor.Decrypt(e.ChangedItem.Value.ToString(), null).Length;

									if ((ValueLength > Max) || (ValueLength < Min))
										FFocusLockedProperty = PropertyGrid.SelectedGridItem;

									break;
								}

							// Integer range defaults to 0..99; an unparseable Min or Max attribute
							// becomes 0 through TryParse.
							case "int":
								{
									int Min = 0;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Min"] != null)
										Int32.TryParse(Param.XMLNode.Attributes["Min"].Value, out Min);

									int Max = 99;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Max"] != null)
										Int32.TryParse(Param.XMLNode.Attributes["Max"].Value, out Max);

									int IntValue = Int32.Parse(e.ChangedItem.Value.ToString());
									if ((IntValue > Max) || (IntValue < Min))
										FFocusLockedProperty = PropertyGrid.SelectedGridItem;

									break;
								}

							// Float bounds are parsed with NumberStyles.Any in the current
							// culture; the default range is 0..99.
							case "float":
								{
									float Min = 0;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Min"] != null)
										float.TryParse(Param.XMLNode.Attributes["Min"].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out Min);

									float Max = 99;
									if (Param.XMLNode != null && Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Max"] != null)
										float.TryParse(Param.XMLNode.Attributes["Max"].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out Max);

									float FloatValue = float.Parse(e.ChangedItem.Value.ToString());
									if ((FloatValue > Max) || (FloatValue < Min))
										FFocusLockedProperty = PropertyGrid.SelectedGridItem;

									break;
								}
						}
					}

					// A name can arrive as a string or as a List<String>, in which case its first
					// element is used, and is cut to 255 characters. An empty name puts the old
					// value back into the grid and leaves the tree text unchanged.
					if (Param.ID == "Name")
					{
						string NewName = e.ChangedItem.Value.ToString();
						if (e.ChangedItem.Value.GetType().Name != "String")
							NewName = ((List<String>)e.ChangedItem.Value)[0];
						if (NewName.Length > 255)
							NewName = NewName.Remove(255);
						if (NewName != "")
							TreeView.SelectedNode.Text = NewName;
						else
							((TDynamicObject)PropertyGrid.SelectedObject)["Name"] = e.OldValue.ToString();
					}
					#endregion

					#region Если сменилось значение параметра, который может влиять на видимость других параметров
						// Looks for a conditional visibility rule, an IsVisible value that is not
						// true or false, of the form "id=values" with both parts non-empty, such
						// as "mode=1;2".
						foreach (TParam Param1 in DeviceNodeData.Params)
						{
							string ValAttr = Param1.XMLNode?.Attributes?["IsVisible"]?.Value.ToLower();
							if (!String.IsNullOrEmpty(ValAttr) && !bool.TryParse(ValAttr, out _))
							{
								string[] VisibilityAttributes = ValAttr.Split('=');
								if (VisibilityAttributes[0] != "" && VisibilityAttributes[1] != "")
								{
									HasVisibilityCondition = true;
									break;
								}
							}
						}
					#endregion

					// Applies the value only if no check locked it. Device type and address go
					// through ChangeDevType and ChangeAddr. List types store the first chosen
					// string, and other types are stored as text.
					if (FFocusLockedProperty == null)
					{
						if (Param.ID == "DevType")
							ChangeDevType(TConst.GetDevTypeByName(((List<String>)e.ChangedItem.Value)[0]));
						else
						if (Param.ID == "Address")
						{
							int NewAddr;
							if (e.ChangedItem.Value.GetType().Name == "String")
								NewAddr = Int32.Parse(e.ChangedItem.Value.ToString());
							else
								NewAddr=Int32.Parse(((List<String>)e.ChangedItem.Value)[0]);
							ChangeAddr(NewAddr);
						}
						else
							if (Param.XMLNode.Attributes != null && Param.XMLNode.Attributes["Type"] != null)
								if (Param.XMLNode.Attributes["Type"].Value.ToLower() == "list")
									Param.Value = ((List<String>)e.ChangedItem.Value)[0];
								else
									if (Param.XMLNode.Attributes["Type"].Value.ToLower() == "devicelist")
									{
										// Stores the chosen device's SDN, or "0" when it has no
										// subdevice. For example, SDN 7 is stored as "7". A device
										// not yet assigned an SDN gives "-1", which
										// SaveAllParamsAsNodes replaces on save.
										TDeviceNodeData Item = ((List<TDeviceNodeData>)e.ChangedItem.Value)[0];
										if (Item.BSubDevice == null)
											Param.Value = "0";
										else
											Param.Value = Item.BSubDevice.SDN.ToString();

										// FParamAsNodeList holds at most one entry per node and
										// parameter pair; picking again updates that entry's
										// target device.
										bool WasFound = false;
										for (int i = 0; i < FParamAsNodeList.Count; i++)
											if (FParamAsNodeList[i].Node == DeviceNodeData && FParamAsNodeList[i].Param == Param)
											{
												FParamAsNodeList[i].ValueNode = Item;
												WasFound = true;
												break;
											}
										if (!WasFound)
											FParamAsNodeList.Add(new TParamAsNode(DeviceNodeData, Param, Item));
									}
									else
										if (Param.XMLNode.Attributes["Type"].Value.ToLower() == "float")
											Param.Value = e.ChangedItem.Value.ToString().Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ",");
										else
											Param.Value = e.ChangedItem.Value.ToString();
						DeviceNodeData.IsChanged = true;
						// The node data and its subdevice take the name from the tree text, which
						// is already truncated and non-empty.
						if (Param.ID == "Name" && DeviceNodeData.Name != TreeView.SelectedNode.Text)
						{
							DeviceNodeData.Name = TreeView.SelectedNode.Text;
							DeviceNodeData.BSubDevice.Name = DeviceNodeData.Name;
						}
						OnChangedData();
					}
				}
				#endregion

				#region Актуализация свойств, если требуется
				// Rebuilds the grid object so parameters whose visibility depends on the new value
				// appear or disappear. The lock is cleared, so the rebuilt grid starts without an
				// error state.
				if (HasVisibilityCondition)
				{
					TDynamicObject DynamicObject = new TDynamicObject(this);
					GetParamsData(DynamicObject, DeviceNodeData);
					PropertyGrid.SelectedObject = DynamicObject;
				
					PropertyGrid.Site = DynamicObject.GetSite();
					FFocusLockedProperty = null;
				}
				#endregion
			}
			// Runs even without a selected node, refreshing the error icon and enabled states
			// without moving focus.
			CheckParamOnError(false);
		}
		
		/// <summary>
		/// The device type also serves as the icon index: type 3, for example, shows image 3 in the
		/// tree and is stored as the element's IconIndex.
		/// </summary>
		void ChangeDevType(int ADevType)
		{
			if (TreeView.SelectedNode != null)
			{
				TDeviceNodeData Item = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				Item.DevType = ADevType;
				Item.ParsedElement.DevType = ADevType;
				Item.ParsedElement.IconIndex = ADevType;

				TreeView.SelectedNode.ImageIndex = ADevType;
				TreeView.SelectedNode.SelectedImageIndex = ADevType;

				if (Item.BSubDevice != null)
					Item.BSubDevice.DevType = ADevType;
			}
		}

		/// <summary>
		/// Climbs to the grid's root item, then searches two levels below it, categories and then
		/// their properties, for a descriptor with the given name. Properties nested deeper are not
		/// found.
		/// </summary>
		GridItem FindParamByNameInGrid(string AID)
		{
			GridItem GridItem = PropertyGrid.SelectedGridItem;
			if (GridItem != null)
			{
				while (GridItem.Parent != null)
					GridItem = GridItem.Parent;

				foreach (GridItem GridItem2 in GridItem.GridItems)
					foreach (GridItem GridItem3 in GridItem2.GridItems)
						if (GridItem3.PropertyDescriptor.Name == AID)
							return GridItem3;
			}
			return null;
		}

		/// <summary>
		/// Updates the node's address and, if present, its subdevice address. It then recomputes
		/// the default name offered by the Name editor, and pushes the address into the default
		/// value of every Calc editor in the grid.
		/// </summary>
		void ChangeAddr(int AAddr)
		{
			if (TreeView.SelectedNode != null)
			{
				TDeviceNodeData Item = (TDeviceNodeData)TreeView.SelectedNode.Tag;
				Item.Addr = AAddr;

				if (Item.BSubDevice != null)
					Item.BSubDevice.Address = AAddr;

				GridItem GridItem = FindParamByNameInGrid("Name");
				if (GridItem != null)
				{
					for (int i = 0; i < GridItem.PropertyDescriptor.Attributes.Count; i++)
						if (GridItem.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute))
						{
							((TEditorTypeAttribute)GridItem.PropertyDescriptor.Attributes[i]).DefaultValue =
								((TDeviceNodeData)TreeView.SelectedNode.Tag).GetDefaultName("", false);
							break;
						}
				}

				GridItem = PropertyGrid.SelectedGridItem;
				if (GridItem != null)
					while (GridItem.Parent != null)
						GridItem = GridItem.Parent;

				UpdateCalc(GridItem, AAddr);
			}
		}

		/// <summary>
		/// Every selection change rechecks with a focus change, which pulls the selection back to a
		/// locked field.
		/// </summary>
		void PropertyGrid_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
		{
			CheckParamOnError(true);
		}

		/// <summary>
		/// Recursive walk over the whole grid-item tree starting at the item passed in.
		/// </summary>
		void UpdateCalc(GridItem AGridItem, int AAddr)
		{
			if (AGridItem.PropertyDescriptor != null)
			{
				for (int i = 0; i < AGridItem.PropertyDescriptor.Attributes.Count; i++)
					if (AGridItem.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute))
						if (((TEditorTypeAttribute)AGridItem.PropertyDescriptor.Attributes[i]).EditorType == TEditorType.Calc)
							((TEditorTypeAttribute)AGridItem.PropertyDescriptor.Attributes[i]).DefaultValue = AAddr.ToString();
			}

			foreach (GridItem GridItem in AGridItem.GridItems)
				UpdateCalc(GridItem, AAddr);
		}

		/// <summary>
		/// While a field is locked, and a focus change is requested, this handler is detached
		/// before selecting the locked item so the selection change does not re-enter it, and is
		/// attached again afterwards. Everything except ParamsTabPage, the tree and the toolbar
		/// stay disabled until the lock clears.
		/// </summary>
		void CheckParamOnError(bool AIsNeedChangeFocus)
		{
			if (FFocusLockedProperty != null)
			{
				if (AIsNeedChangeFocus)
				{
					PropertyGrid.SelectedGridItemChanged -= PropertyGrid_SelectedGridItemChanged;
					PropertyGrid.SelectedGridItem.Expanded = true;
					PropertyGrid.SelectedGridItem = FFocusLockedProperty;
					PropertyGrid.SelectedGridItem.Select();
					PropertyGrid.Select();
				}
				((TDynamicObject)PropertyGrid.SelectedObject).ShowErrorIcon(FFocusLockedProperty, true);
				if (AIsNeedChangeFocus)
					PropertyGrid.SelectedGridItemChanged += PropertyGrid_SelectedGridItemChanged;
			}
			else
				((TDynamicObject)PropertyGrid.SelectedObject).ShowErrorIcon(PropertyGrid.SelectedGridItem, false);

			PropertyGrid.Refresh();
			TreeView.Enabled = FFocusLockedProperty == null;
			ToolStrip.Enabled = FFocusLockedProperty == null;

			CopyParamEnable();
			for (int i=0; i< TabControl.TabCount;i++)
				if (TabControl.TabPages[i].Name!="ParamsTabPage")
					TabControl.TabPages[i].Enabled = FFocusLockedProperty == null;
		}

		/// <summary>
		/// Writes the stored value back into the locked grid field, turning "," into the culture's
		/// decimal separator, and re-applies the address and the tree text. It then clears the
		/// lock. It expects FFocusLockedProperty to be set and a node to be selected.
		/// </summary>
		public void SetOldValueParam()
		{
			TParam Param = GetParamByID(FFocusLockedProperty.PropertyDescriptor.Name);
			TDeviceNodeData DeviceNodeData = (TDeviceNodeData)TreeView.SelectedNode.Tag;
			if (Param != null && DeviceNodeData != null)
			{
				FFocusLockedProperty.PropertyDescriptor.SetValue(FFocusLockedProperty, Param.Value.Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
				if (Param.ID == "Address")
					ChangeAddr(Int32.Parse(Param.Value));
				TreeView.SelectedNode.Text = DeviceNodeData.Name;
				FFocusLockedProperty = null;
				CheckParamOnError(false);
			}
		}

		/// <summary>
		/// Falls back to the selected node when no device is given.
		/// </summary>
		TParam GetParamByID(string AParamID, TDeviceNodeData ADevice = null)
		{
			if (ADevice == null && TreeView.SelectedNode!=null)
				ADevice = (TDeviceNodeData)TreeView.SelectedNode.Tag;
			return ADevice.GetParamByID(AParamID);
		}

		/// <summary>
		/// Updates the value of the first parameter with a matching ID, or appends a new parameter;
		/// AName is used only when adding.
		/// </summary>
		public void AddParam(List<TParam> AParamList, string AID, string AValue, string AName = "")
		{
			bool IsFind = false;
			for (int i = 0; i < AParamList.Count; i++)
				if (AParamList[i].ID == AID)
				{
					AParamList[i].Value = AValue;
					IsFind = true;
					break;
				}
			if (!IsFind)
				AParamList.Add(new TParam(AID, AValue, AName));
		}

		/// <summary>
		/// Removes only the first parameter with a matching ID.
		/// </summary>
		void DelParam(List<TParam> AParamList, string AID)
		{
			for (int i = 0; i < AParamList.Count; i++)
				if (AParamList[i].ID == AID)	
				{
					AParamList.Remove(AParamList[i]);
					return;
				}
		}

		/// <summary>
		/// Returns "" both when the ID is absent and when its value is empty.
		/// </summary>
		public string GetParamValue(List<TParam> AParamList, string AID)
		{
			for (int i = 0; i < AParamList.Count; i++)
				if (AParamList[i].ID == AID)					
					return AParamList[i].Value;
			return "";
		}

		/// <summary>
		/// Reads an IsVisible rule of the form "id=v1;v2". It is true only when the device has that
		/// parameter and its value equals one of the listed values exactly. For example, "mode=1;3"
		/// with mode set to "3" gives true, and an unknown ID gives false.
		/// </summary>
		public bool ParamIsVisible(XmlAttributeCollection AAttributes, TDeviceNodeData ADevice)
		{
			string[] VisibilityAttributes = AAttributes?["IsVisible"]?.Value.Split('=');
			if (VisibilityAttributes[0] != "")
			{
				TParam Param = ADevice.GetParamByID(VisibilityAttributes[0]);
				if (Param != null)
				{
					string[] ParamList = VisibilityAttributes[1].Split(';');
					foreach (string Vol in ParamList)
						if (Param.Value == Vol)
							return true;
				}
			}
			return false;
		}
		#endregion

		#region Форма
		/// <summary>
		/// Closing is cancelled whenever ClosingForm returns false.
		/// </summary>
		void ConfigForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			e.Cancel = !ClosingForm();
		}
		#endregion

		#region Меню списка
		/// <summary>
		/// Delete is enabled only if at least one selected item is not a default node and its
		/// element allows adding and deleting.
		/// </summary>
		void ListContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			DelListMenuItem.Enabled = ChildListView.SelectedItems.Count > 0;
			if (DelListMenuItem.Enabled)
			{
				bool FindDel = false;
				for (int i = 0; i < ChildListView.SelectedItems.Count; i++)
				{
					TDeviceNodeData NodeData = (TDeviceNodeData)ChildListView.SelectedItems[i].Tag;
					if (!NodeData.ParsedElement.IsDefaultNode && NodeData.ParsedElement.IsAddDel)
					{
						FindDel = true;
						break;
					}
				}
				DelListMenuItem.Enabled = FindDel;
			}

		}

		void DelListMenuItem_Click(object sender, EventArgs e)
		{
			// Recomputes the enabled state from the current selection rather than relying on the
			// state left when the menu last opened.
			ListContextMenu_Opening(null, null);
			if (ChildListView.SelectedItems.Count > 0 && DelListMenuItem.Enabled)
			{
				string Question = "Удалить выделенные устройства?";
				if (ChildListView.SelectedItems.Count == 1)
					Question = "Удалить \"" + ChildListView.SelectedItems[0].Text + "\"?";

				if (MessageBox.Show(Question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
					== DialogResult.Yes)
				{
					// Disabled before the long operation starts.
					DelListMenuItem.Enabled = false;
					new TWaitForm(this, TLongOperationID.DeleteFromChild, new object[0]).ShowDialog();
				}
			}
		}
		#endregion

		#region Дополнительные функции
		/// <summary>
		/// For the device and each descendant whose parent element defines groups, removes it from
		/// every group in the driver's subtree.
		/// </summary>
		public void RecurseDeleteDeviceWithChildsFromGroups(TDeviceNodeData ADevice)
		{
			if (ADevice.Parent != null && ADevice.Parent.ParsedElement.ListOfGroups.Count > 0)
				RecurseDeleteDeviceFromGroups(ADevice.Driver, ADevice);

			for (int i = 0; i < ADevice.Count; i++)
			{
				if (ADevice.Parent != null && ADevice[i].Parent.ParsedElement.ListOfGroups.Count > 0)
					RecurseDeleteDeviceFromGroups(ADevice.Driver, ADevice[i]);

				RecurseDeleteDeviceWithChildsFromGroups(ADevice[i]);
			}
		}

		/// <summary>
		/// Walks the whole subtree of ANode. Each node with a non-empty GroupedList drops ADevice
		/// both from its subdevice group (SubDevGroupID) and from GroupedList.
		/// </summary>
		public void RecurseDeleteDeviceFromGroups(TDeviceNodeData ANode, TDeviceNodeData ADevice)
		{
			for (int i = 0; i < ANode.Count; i++)
			{
				if (ANode[i].GroupedList.Count > 0)
				{
					ANode[i].BSubDevice.RemoveGroupChild(ANode[i].ParsedElement.SubDevGroupID, ADevice.BSubDevice);
					ANode[i].GroupedList.Remove(ADevice);
				}
				RecurseDeleteDeviceFromGroups(ANode[i], ADevice);
			}
		}

		/// <summary>
		/// Skips devices without a subdevice or with SDN -1, since no parameter can refer to them
		/// yet. Otherwise every devicelist parameter in the driver's subtree that holds this SDN is
		/// reset to "0" and its node is marked changed. For example, deleting SDN 12 turns each
		/// "12" into "0".
		/// </summary>
		public void DeleteDeviceFromParams(TDeviceNodeData ANode)
		{
			if (ANode.BSubDevice != null && (ANode.BSubDevice.SDN != -1))
				RecurseDeleteDeviceFromParams(ANode.Driver, ANode.BSubDevice.SDN);
		}

		void RecurseDeleteDeviceFromParams(TDeviceNodeData ADevice, int ASDN)
		{
			for (int i=0; i<ADevice.Params.Count;i++)
				if (ADevice.Params[i].XMLNode != null && ADevice.Params[i].XMLNode.Attributes != null &&
					ADevice.Params[i].XMLNode.Attributes["Type"] != null && ADevice.Params[i].XMLNode.Attributes["Type"].Value.ToLower() == "devicelist" &&
					ADevice.Params[i].Value == ASDN.ToString())
				{
					ADevice.Params[i].Value = "0";
					ADevice.IsChanged = true;
				}

			for (int i = 0; i < ADevice.Count; i++)
				RecurseDeleteDeviceFromParams(ADevice[i], ASDN);
		}

		/// <summary>
		/// Rebuilds the selected node's child tree nodes from its data between BeginUpdate and
		/// EndUpdate; the finally block re-enables drawing even if the rebuild throws. Without a
		/// selection the whole tree is rebuilt.
		/// </summary>
		public void UpdateChildsFromSelectedNode()
		{
			if (TreeView.SelectedNode != null)
			{
				TreeView.BeginUpdate();
				try
				{
					TreeView.SelectedNode.Nodes.Clear();
					TDeviceNodeData Item = (TDeviceNodeData)TreeView.SelectedNode.Tag;
					for (int i = 0; i < Item.Count; i++)
						UpdateTreeChilds(TreeView.SelectedNode, Item[i], null);
				}
				finally
				{
					TreeView.EndUpdate();
				}
			}
			else
				UpdateAllTree(null);
		}
		#endregion

		#endregion
	}
}
