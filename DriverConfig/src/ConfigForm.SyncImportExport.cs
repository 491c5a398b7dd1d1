/*
 * Imports a device tree from XML into the configuration form and exports it back. LoadDataFromXml
 * applies change, add and delete lists prepared by its caller in a fixed order: it re-parents
 * changed items away from nodes that are about to be deleted, creates or reuses added nodes,
 * updates changed nodes, links groups, rebuilds the driver's GUO groups and deletes last. The add
 * and change passes only collect (id, device) pairs, and the grouping and GUO passes join them
 * afterwards. SaveTreeToFile walks the tree into a Config element and bundles it with grouping and
 * GUO data in a TExportHelper. TDialogThread shows the file dialog on its own STA thread.
 */
using BastionCommonConst;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using Jaldevan.Bastion.Com;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace DriverConfig
{
	public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
	{
		/// <summary>
		/// Универсальный диалог открытия и сохранения файла
		/// </summary>
		private class TDialogThread
		{
			/// <summary>
			/// True selects an open dialog with an empty file name; false selects a save dialog
			/// that proposes ConfigExport.xml.
			/// </summary>
			private readonly bool FIsImport;

			/// <summary>
			/// The constructor does all the work: it starts the dialog thread and blocks until the
			/// dialog closes, so when it returns the callback has already run or will never run.
			/// </summary>
			public TDialogThread(Action<string> setValueFunc, bool AIsImport)
			{
				FIsImport = AIsImport;
				Thread thr = new Thread(ShowDialogFunc);
				// Windows Forms file dialogs need a single-threaded apartment, so the thread is
				// set to STA before it starts.
				thr.SetApartmentState(ApartmentState.STA);
				thr.Start(new object[] { setValueFunc });
				// Join keeps the calling thread waiting until the user closes the dialog.
				thr.Join();
			}

			/// <summary>
			/// The callback arrives wrapped as the first element of an object array, because a
			/// parameterized thread start passes a single object.
			/// </summary>
			private void ShowDialogFunc(object AValue)
			{
				FileDialog fileDialog;
				if (FIsImport)
					fileDialog = new OpenFileDialog { FileName = "" };
				else
					fileDialog = new SaveFileDialog { FileName = "ConfigExport.xml" };

				// The callback gets the chosen path only when the user confirms; on cancel nothing
				// is called. It runs on the dialog thread, not on the thread that created this
				// object.
				bool res = fileDialog.ShowDialog() == DialogResult.OK;
				if (res)
					((Action<string>)(AValue as object[])[0])(fileDialog.FileName);
			}
		}

		/// <summary>
		/// Процедура создания дерева подчинённых устройств из XML-файла
		/// Состав параметров: элемент XML, в которм хранится инфомация о всех устройствах в создаваемом дереве устройств, элемент, соответствующий драйвером полного состава (полный шаблонный список всех возможных компонент драйвера), в который в процессе чтения устройств из XML будем добавлять соответствующие компоненты полного списка для актуализации
		///  флаг успешности опирации, список устройств на добавление (возможно, со сменой родителя), список устройств на удаление (возможно, сменить родителя)
		/// </summary>
		private System.Tuple<Boolean, Boolean> LoadDataFromXml(XmlElement ALoadNode, TDeviceNodeData ADevice, List<TAddOrChangeItem> AChangingList, List<TAddOrChangeItem> AAddingList, List<TDeviceNodeData> ADeletingList, IExtConfigAsyncCallback ACallback, Boolean AIsNeedToRename, Boolean AIsLoadConfigOnStart, Dictionary<string, TDeviceNodeData> AIDs, List<System.Tuple<int, Boolean>> AGUOList)
		{
			// isSuccess records whether anything in the tree actually changed; ret records only
			// that the method got to the end without an exception.
			Boolean isSuccess = false;
			Boolean ret = false;
			try
			{
				// The progress total is taken before any reused default node is moved from the
				// adding list to the changing list. Each such item is then counted once, in the
				// change pass, so the total still holds. Adding items whose XML lacks DevType or
				// Address are never counted.
				int maxCount = AChangingList.Count + AAddingList.Count + ADeletingList.Count;
				int count = 0;
				if (ACallback != null)
					ACallback.SetProgress(count, maxCount);

				List<System.Tuple<int, TDeviceNodeData>> groupingInfo = new List<System.Tuple<int, TDeviceNodeData>>();  // GroupID ; Каждый элемент: GroupingID, кот. прочитан из XML  + указатель на устр-во
				List<System.Tuple<int, TDeviceNodeData, Boolean>> GUOInfo = new List<System.Tuple<int, TDeviceNodeData, Boolean>>();
				List<System.Tuple<int, TDeviceNodeData>> groupingXMLInfo = new List<System.Tuple<int, TDeviceNodeData>>(); // GroupSDN ; Каждый элемент: ID группы, содержащей данное устройство (из XML)  + указатель на устр-во

				// This pre-pass handles a changing item whose current parent is in the deleting
				// list but has a target in ParentDeviceNodeForIDs. The item is moved under that
				// target before the delete pass at the end, so it is no longer a child of a node
				// being deleted.
				if (ADeletingList.Count > 0)
				{
					foreach (TDeviceNodeData node in ADeletingList)
					{
						foreach (TAddOrChangeItem item in AChangingList)
						{
							if (item.DeviceNodeData?.Parent == node)  // ProgID не смогли найти - будем искать под тем устройством, к кот-му докинули (предварительно изменив его ProgID, чтобы из него можно было потом удалить)
							{
								if (item.ParentDeviceNodeForIDs != null)
								{
									item.DeviceNodeData.BSubDevice.ParentDevice = item.ParentDeviceNodeForIDs.BSubDevice;
									item.DeviceNodeData.Parent.Remove(item.DeviceNodeData);
									item.ParentDeviceNodeForIDs.Add(item.DeviceNodeData);
									item.ParentDeviceNodeForIDs.IsChanged = true;
									if (item.ParentDeviceNodeForIDs.Parent != null)
										item.ParentDeviceNodeForIDs.Parent.IsChanged = true;
									// Clearing the target stops the ID step in the change pass
									// from moving the same item a second time.
									item.ParentDeviceNodeForIDs = null;
								}
							}
						}
					}
				}

				// Создание нод из файла для добавления
				for (int i = 0; (i <= AAddingList.Count - 1); i++)
				{
					// An adding item needs both DevType and Address attributes; without them it is
					// skipped entirely and gets no progress step.
					if ((AAddingList[i].XMLNode.Attributes != null) && (AAddingList[i].XMLNode.Attributes["DevType"] != null) && (AAddingList[i].XMLNode.Attributes["Address"] != null)) 
					{
						if (AAddingList[i].DeviceNodeData == null && AAddingList[i].ParentJustNowAddedNode == null)
							BastionCommonConst.TLogCommonFunc.ErrorMes("Отладка: не задан родительский узел для XML-ноды " + AAddingList[i].XMLNode.OuterXml);
						bool shouldAddFromTemplate = true;  // будем добавлять только если не нашлось соответствующее в оставляемай списке, чтобы реализация была честной - при наличии "неправильных" нужно будет их устанавливать только в ручную
						// A null DeviceNodeData means the XML parent is itself being added in this
						// pass. Its node is read through ParentJustNowAddedNode, so an item's
						// parent must come earlier in AAddingList than the item.
						if (AAddingList[i].DeviceNodeData == null)
						{
							AAddingList[i].DeviceNodeData = AAddingList[i].ParentJustNowAddedNode.DeviceNodeData;
							for (int j = 0; (j < AAddingList[i].DeviceNodeData.Count); j++)
							{
								// Only a default child whose DevType and Address match the XML is
								// reused. For example, XML DevType="12" Address="3" reuses a
								// default child with DevType 12 and Addr 3 instead of creating a
								// duplicate from the template.
								if ((AAddingList[i].DeviceNodeData[j].ParsedElement.IsDefaultNode) &&
									(AAddingList[i].DeviceNodeData[j].DevType == int.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value)) &&
									(AAddingList[i].DeviceNodeData[j].Addr == int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value)))
								{
									AAddingList[i].DeviceNodeData = AAddingList[i].DeviceNodeData[j];

									for (int k = 0; (k < AAddingList[i].XMLNode.ChildNodes.Count); k++)
									{
										switch (AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower())
										{
											case "params":
												for (int l = 0; (l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count); l++)
												{
													XmlNode node = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
													if ((node.Attributes != null) && (node.Attributes["ID"] != null))
													{
														TParam param = AAddingList[i].DeviceNodeData.GetParamByID(node.Attributes["ID"].Value);
														if (param != null)
														{
															// A parameter is written and the node marked changed
															// only when the text differs. Unknown parameter IDs
															// are ignored, except "ID", which is added as a new
															// parameter.
															if (param.Value != node.InnerText)
															{
																param.Value = node.InnerText;
																AAddingList[i].DeviceNodeData.IsChanged = true;
															}
														}
														else
															if (node.Attributes["ID"].Value == "ID")
															AAddingList[i].DeviceNodeData.Params.Add(new TParam("ID", node.InnerText, "Уникальный идентификатор"));
													}
												}
												break;
											case "groups":
												for (int l = 0; (l < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count); l++)
												{
													XmlNode node = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[l];
													if ((node.Name.ToLower() == "group") && (node.Attributes != null) && (node.Attributes["ID"] != null))
														groupingXMLInfo.Add(new System.Tuple<int, TDeviceNodeData>(int.Parse(node.Attributes["ID"].Value), AAddingList[i].DeviceNodeData));
												}
												break;
										}
									}
									// The reused node moves to index 0 of the changing list. That
									// list is walked from its end, so this item is handled last,
									// and it still gets its rename, grouping and GUO handling
									// there.
									AChangingList.Insert(0, AAddingList[i]);
									shouldAddFromTemplate = false;
									break;
								}
							}
						}
						if (shouldAddFromTemplate)
						{
							// The template is looked up by DevType and Address under the parent's
							// parsed XML node. If no template is found, the error is logged and
							// the item is counted but creates nothing.
							XmlNode node = GetTemplateFromImportNode(int.Parse(AAddingList[i].XMLNode.Attributes["DevType"].Value), int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value), AAddingList[i].DeviceNodeData.ParsedElement.XMLNode);
							if (node != null)
							{
								isSuccess = true;
								CancellationTokenSource cancel = new CancellationTokenSource();
								string AName = "";
								if (AAddingList[i].XMLNode.Attributes["Name"] != null)
									AName = AAddingList[i].XMLNode.Attributes["Name"].Value;
								TDeviceNodeData device = new TDeviceNodeData(this, AAddingList[i].DeviceNodeData, null, node, cancel.Token, true, int.Parse(AAddingList[i].XMLNode.Attributes["Address"].Value), AName, AIsLoadConfigOnStart);
								// The item now points at the new node, so later adding items whose
								// ParentJustNowAddedNode is this item are created under it.
								AAddingList[i].DeviceNodeData = device;
								// GroupingID and GUOAddr are only collected here. They are
								// resolved against the whole collected set in the grouping and GUO
								// passes below.
								if (AAddingList[i].XMLNode.Attributes["GroupingID"] != null)
									groupingInfo.Add(new System.Tuple<int, TDeviceNodeData>(int.Parse(AAddingList[i].XMLNode.Attributes["GroupingID"].Value), device));
								Boolean canDisarmInGUO = false;
								if (AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null)
									canDisarmInGUO = Boolean.Parse(AAddingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
								if (AAddingList[i].XMLNode.Attributes["GUOAddr"] != null)
									GUOInfo.Add(new System.Tuple<int, TDeviceNodeData, Boolean>(int.Parse(AAddingList[i].XMLNode.Attributes["GUOAddr"].Value), device, canDisarmInGUO));
								for (int k = 0; (k < AAddingList[i].XMLNode.ChildNodes.Count); k++)
								{
									switch (AAddingList[i].XMLNode.ChildNodes[k].Name.ToLower())
									{
										case "params":
											for (int j = 0; (j < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count); j++)
											{
												XmlNode anode = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[j];
												if ((anode.Attributes != null) && (anode.Attributes["ID"] != null))
												{
													TParam param = device.GetParamByID(anode.Attributes["ID"].Value);
													if (param != null)
													{
														if (param.Value != anode.InnerText)
														{
															param.Value = anode.InnerText;
															AAddingList[i].DeviceNodeData.IsChanged = true;
														}
													}
													else
														if (anode.Attributes["ID"].Value == "ID")
														device.Params.Add(new TParam("ID", anode.InnerText, "Уникальный идентификатор"));
												}
											}
											break;
										case "groups":
											for (int j = 0; (j < AAddingList[i].XMLNode.ChildNodes[k].ChildNodes.Count); j++)
											{
												XmlNode anode = AAddingList[i].XMLNode.ChildNodes[k].ChildNodes[j];
												if ((anode.Name.ToLower() == "group") && (anode.Attributes != null) && (anode.Attributes["ID"] != null))
													groupingXMLInfo.Add(new System.Tuple<int, TDeviceNodeData>(int.Parse(anode.Attributes["ID"].Value), device));
											}
											break;
									}
								}
							}
							else
							{
								BastionCommonConst.TLogCommonFunc.ErrorMes("Отладка: не найден шаблон для XML-ноды " + AAddingList[i].XMLNode.OuterXml);
							}
							count++;
							if (ACallback != null)
								ACallback.SetProgress(count, maxCount);
						}
					}
				}

				// Изменение нод
				for (int i = AChangingList.Count - 1; (i >= 0); i--)
				{
					if (AChangingList[i].XMLNode.Attributes != null && AChangingList[i].XMLNode.Attributes["GroupingID"] != null)
						groupingInfo.Add(new System.Tuple<int, TDeviceNodeData>(int.Parse(AChangingList[i].XMLNode.Attributes["GroupingID"].Value), AChangingList[i].DeviceNodeData));
					Boolean canDisarmInGUO = false;
					if (AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"] != null)
						canDisarmInGUO = Boolean.Parse(AChangingList[i].XMLNode.Attributes["CanDisarmInGUO"].Value);
					if (AChangingList[i].XMLNode.Attributes != null && AChangingList[i].XMLNode.Attributes["GUOAddr"] != null)
						GUOInfo.Add(new System.Tuple<int, TDeviceNodeData, Boolean>(int.Parse(AChangingList[i].XMLNode.Attributes["GUOAddr"].Value), AChangingList[i].DeviceNodeData, canDisarmInGUO));
					if (AChangingList[i].ParentJustNowAddedNode != null)  // убеждаемся, что ProgID не найден (случай, когда нашли, вынесен в отдельный проход до удаления), а новорожденный, который мы докинули, существует (если строим тот же мир - сохранённый ранее))
						AChangingList[i].ChangeParent(AChangingList[i].ParentJustNowAddedNode.DeviceNodeData);
					// A rename from the Name attribute happens only when AIsNeedToRename is set.
					// It keeps the node and its BSubDevice names in step.
					if (AIsNeedToRename && (AChangingList[i].XMLNode.Attributes?["Name"] != null) && (AChangingList[i].DeviceNodeData.Name != AChangingList[i].XMLNode.Attributes["Name"].Value))
					{
						AChangingList[i].DeviceNodeData.Name = AChangingList[i].XMLNode.Attributes["Name"].Value;
						AChangingList[i].DeviceNodeData.BSubDevice.Name = AChangingList[i].DeviceNodeData.Name;
						AChangingList[i].DeviceNodeData.IsChanged = true;
						isSuccess = true;
					}
					for (int j = 0; (j < AChangingList[i].XMLNode.ChildNodes.Count); j++)
					{
						switch (AChangingList[i].XMLNode.ChildNodes[j].Name.ToLower())
						{
							case "params":
								// A params element clears the node's grouped list. The grouping
								// pass below refills it from the group IDs collected across the
								// whole import.
								AChangingList[i].DeviceNodeData.GroupedList.Clear();
								for (int k = 0; (k < AChangingList[i].XMLNode.ChildNodes[j].ChildNodes.Count); k++)
								{
									XmlNode node = AChangingList[i].XMLNode.ChildNodes[j].ChildNodes[k];
									if ((node.Attributes != null) && (node.Attributes["ID"] != null))
									{
										// A "Name" parameter can also rename the node, but an
										// empty value never clears the name.
										if (node.Attributes["ID"].Value == "Name" & AIsNeedToRename)
										{
											if ((node.InnerText != "") && (node.InnerText != AChangingList[i].DeviceNodeData.Name))
											{
												AChangingList[i].DeviceNodeData.Name = node.InnerText;
												AChangingList[i].DeviceNodeData.BSubDevice.Name = node.InnerText;
												AChangingList[i].DeviceNodeData.IsChanged = true;
												isSuccess = true;
											}
										}
										if (node.Attributes["ID"].Value == "Address") //тут отдельно адрес, зачем непонятно
										{
											if (node.InnerText != AChangingList[i].DeviceNodeData.Addr.ToString())
											{
												int newAddress;
												// A non-numeric Address value is ignored and the old
												// address is kept.
												if (int.TryParse(node.InnerText, out newAddress))
												{
													AChangingList[i].DeviceNodeData.Addr = newAddress;
													AChangingList[i].DeviceNodeData.BSubDevice.Address = newAddress;
													AChangingList[i].DeviceNodeData.IsChanged = true;
													isSuccess = true;
												}
											}
										}
										TParam param = AChangingList[i].DeviceNodeData.GetParamByID(node.Attributes["ID"].Value);
										// The "ID" parameter is not overwritten here; the branch
										// below decides its value.
										if ((param != null) && (param.ID != "ID"))  // не меняем те, которые не менялись в файле
										{
											if (param.Value != node.InnerText)
											{
												param.Value = node.InnerText;
												AChangingList[i].DeviceNodeData.IsChanged = true;
												isSuccess = true;
											}
										}
										// The ID branch adds a missing ID parameter and re-parents
										// the node under ParentDeviceNodeForIDs when that is set.
										// It then restores the address, DevType and ID that the
										// item reports. For example, GetAddr() returning "5" while
										// Addr is 7 sets Addr and BSubDevice.Address to 5.
										if (node.Attributes["ID"].Value == "ID")
										{
											if (AChangingList[i].DeviceNodeData.GetParamByID("ID") == null)
											{
												AChangingList[i].DeviceNodeData.Params.Add(new TParam("ID", node.InnerText, "Уникальный идентификатор"));
												AChangingList[i].DeviceNodeData.IsChanged = true;
												isSuccess = true;
											}
											if (AChangingList[i].ParentDeviceNodeForIDs != null)
											{
												AChangingList[i].DeviceNodeData.BSubDevice.ParentDevice = AChangingList[i].ParentDeviceNodeForIDs.BSubDevice;
												AChangingList[i].DeviceNodeData.Parent.Remove(AChangingList[i].DeviceNodeData);
												AChangingList[i].ParentDeviceNodeForIDs.Add(AChangingList[i].DeviceNodeData);
											}
											int oldAdr = -1;
											if (int.TryParse(AChangingList[i].GetAddr(), out oldAdr))
											{
												if ((oldAdr != -1) && (oldAdr != AChangingList[i].DeviceNodeData.Addr))
												{
													AChangingList[i].DeviceNodeData.Addr = oldAdr;
													AChangingList[i].DeviceNodeData.BSubDevice.Address = oldAdr;
												}
											}
											int oldDevType = -1;
											if (int.TryParse(AChangingList[i].GetDevType(), out oldDevType))
											{
												if ((oldDevType != -1) && (oldDevType != AChangingList[i].DeviceNodeData.DevType))
												{
													AChangingList[i].DeviceNodeData.DevType = oldDevType;
													AChangingList[i].DeviceNodeData.BSubDevice.DevType = oldDevType;
													AChangingList[i].DeviceNodeData.ParsedElement.IconIndex = oldDevType;
												}
											}
											string oldID = AChangingList[i].GetID();
											// The reported ID is kept only if it is non-empty and
											// not already in AIDs. Otherwise the ID read from the
											// file stays.
											if (oldID != "" && !AIDs.ContainsKey(oldID))
											{
												TParam aParam = AChangingList[i].DeviceNodeData.GetParamByID(node.Attributes["ID"].Value);
												if (aParam != null && oldID != aParam.Value)
												{
													aParam.Value = oldID;
													AChangingList[i].DeviceNodeData.IsChanged = true;
													isSuccess = true;
												}
											}
											AChangingList[i].DeviceNodeData.IsChanged = true;
											// By this point Parent is the new parent when a
											// re-parent happened, so both the old and the new side
											// are marked changed.
											AChangingList[i].DeviceNodeData.Parent.IsChanged = true;
											if (AChangingList[i].ParentDeviceNodeForIDs != null)
											{
												AChangingList[i].ParentDeviceNodeForIDs.IsChanged = true;
												if (AChangingList[i].ParentDeviceNodeForIDs.Parent != null)
													AChangingList[i].ParentDeviceNodeForIDs.Parent.IsChanged = true;
											}
											isSuccess = true;
										}
									}
								}
								break;
							case "groups":
								for (int k = 0; (k < AChangingList[i].XMLNode.ChildNodes[j].ChildNodes.Count); k++)
								{
									XmlNode node = AChangingList[i].XMLNode.ChildNodes[j].ChildNodes[k];
									if ((node.Name.ToLower() == "group") && (node.Attributes != null) && (node.Attributes["ID"] != null))
									{
										// A reused default node had its groups collected in the creation pass already.
										var assign = new System.Tuple<int, TDeviceNodeData>(int.Parse(node.Attributes["ID"].Value), AChangingList[i].DeviceNodeData);
										if (!groupingXMLInfo.Contains(assign))
											groupingXMLInfo.Add(assign);
										isSuccess = true;
									}
								}
								break;
						}
					}
					count++;
					if (ACallback != null)
						ACallback.SetProgress(count, maxCount);
				}

				// Проход со сборкой групп - группу формируем в том случае, если изменена (или создана) не только сама группа, но и подчинённый ей драйвер
				for (int i = 0; i < groupingXMLInfo.Count; i++)  //groupingXMLInfo - это элементы, которые надо
				{
					for (int j = 0; j < groupingInfo.Count; j++)
						if (groupingXMLInfo[i].Item1 == groupingInfo[j].Item1)  // для всех групп (создаваемых), для которых есть найденные устройства в дереве (изменённые/новые)
						{
							groupingXMLInfo[i].Item2.GroupedList.Add(groupingInfo[j].Item2);
							isSuccess = true;
						}
				}

				// The GUO pass needs the driver to have OPS group info. Without it, the collected
				// GUOAddr values are dropped.
				Boolean isNeedToSaveGUO = false;
				List<IBHWOPSGroup> guoList = new List<IBHWOPSGroup>();
				IBHWOPSGroupInfo instOPSGroupInfo = ADevice.Driver.OPSGroupInfo;
				if (instOPSGroupInfo != null)
				{
					// For each requested group (address, flag) the pass finds an existing hardware
					// group by address or creates one with a generated name. It then replaces that
					// group's device list with the devices whose GUOAddr matches.
					for (int i = 0; i < AGUOList.Count; i++)
					{
						IBHWOPSGroup guoElem = null;
						for (int j = 0; j < instOPSGroupInfo.HWOPSGroupList.Count; j++)
							if (instOPSGroupInfo.HWOPSGroupList[j].Address == AGUOList[i].Item1)
							{
								guoElem = instOPSGroupInfo.HWOPSGroupList[j];
								guoList.Add(guoElem);
								break;
							}
						if (guoElem == null)
						{
							guoElem = instOPSGroupInfo.HWOPSGroupList.Add(AGUOList[i].Item1, AGUOList[i].Item2);
							guoElem.Name = "Аппаратная группа " + AGUOList[i].Item1.ToString();
							guoList.Add(guoElem);
							isSuccess = true;
							isNeedToSaveGUO = true; //новая группа - предстоит сохранение!
						}
						guoElem.DeviceInfoList.Clear();
						for (int j = 0; j < GUOInfo.Count; j++)
						{
							if (GUOInfo[j].Item1 == guoElem.Address)
							{
								guoElem.DeviceInfoList.Add(GUOInfo[j].Item2.BSubDevice, GUOInfo[j].Item3);
								isSuccess = true;
								isNeedToSaveGUO = true;
							}
						}
					}
					//Удаление групп, которых не было в конфиге
					if (isNeedToSaveGUO)
					{
						for (int i = instOPSGroupInfo.HWOPSGroupList.Count - 1; i > 0; i--)
						{
							Boolean isNodeExists = true;
							for (int j = 0; j < guoList.Count; j++)
								if (guoList[j].Address == instOPSGroupInfo.HWOPSGroupList[i].Address)
								{
									isNodeExists = false;
									break;
								}
							if (isNodeExists)
							{
								instOPSGroupInfo.HWOPSGroupList.DeleteGroup(instOPSGroupInfo.HWOPSGroupList[i]);
								isSuccess = true;
								isNeedToSaveGUO = true;
							}
						}
					}
				}
				if (isNeedToSaveGUO)
					ADevice.Driver.IsChanged = true;

				//Удаление нод
				for (int i = ADeletingList.Count - 1; (i >= 0); i--)
				{
					// The call sits on the left of || so it runs for every node even when
					// isSuccess is already true.
					isSuccess = RecurseDeleteAllChilds(ADeletingList[i]) || isSuccess;
					count++;
					if (ACallback != null)
						ACallback.SetProgress(count, maxCount);
				}
				// Reaching this line means the whole import ran; if an exception stops it earlier,
				// the tree keeps the changes already made and ret stays false.
				ret = true;
			}
			catch (Exception E)
			{
				BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка в общем создателе дерева устройств: " + E.Message);
			}
			// Item1 says the import completed and Item2 says something changed. A failed import
			// can still report Item2 as true.
			return new System.Tuple<Boolean, Boolean>(ret, isSuccess);
		}

		/// <summary>
		/// Процедура создания файла из дерева подчинённых устройств
		/// Состав параметров: корневой элемент дерева устройств
		///  элемент XML, в котором описание дерева устройств в формате XML, получаемое в процессе обхода дерева устройств
		/// </summary>
		public TExportHelper SaveTreeToFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback)
		{
			// The callback is used without a null check, so a null callback throws inside the try,
			// and the method logs the error and returns null.
			try
			{
				ACallback.SetProgress(0, 100);
				// Twenty steps are added to the node count as headroom, and progress is set to the
				// full total at the end whatever count was reached.
				int maxCount = RecurseGetCountOfNodes(ADevice) + 20;

				XElement devicesNode = new XElement("Config");
				List<System.Tuple<int, TDeviceNodeData>> groupingInfo = new List<System.Tuple<int, TDeviceNodeData>>();
				List<System.Tuple<XElement, TDeviceNodeData>> groupingXMLInfo = new List<System.Tuple<XElement, TDeviceNodeData>>();

				// groupID is passed by reference and starts at 0, so the recursion can hand out
				// grouping numbers across the whole tree.
				int groupID = 0;
				RecurseSaveTreeToFile(ADevice, 0, maxCount, devicesNode, ref groupID, ref groupingInfo, ref groupingXMLInfo);
				// Each GUO entry is (device SDN, group address, CanDisarm), one per device in each
				// hardware group.
				List<System.Tuple<int, int, Boolean>> GUOInfo = new List<System.Tuple<int, int, Boolean>>();

				IBHWOPSGroupInfo instOPSGroupInfo = ADevice.Driver.OPSGroupInfo;
				if (instOPSGroupInfo != null)
					if (instOPSGroupInfo.HWOPSGroupList.Count > 0)
					{
						XElement guoGroupsNode = new XElement("GUOGroups");
						for (int i = 0; i < instOPSGroupInfo.HWOPSGroupList.Count; i++)
						{
							guoGroupsNode.Add(new XElement("GUOGroup", new XAttribute("Name", instOPSGroupInfo.HWOPSGroupList[i].Name), new XAttribute("Addr", instOPSGroupInfo.HWOPSGroupList[i].Address), new XAttribute("CanModify", instOPSGroupInfo.HWOPSGroupList[i].CanModify)));
							for (int j = 0; j < instOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList.Count; j++)
								GUOInfo.Add(new System.Tuple<int, int, Boolean>(instOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList[j].Device.SDN, instOPSGroupInfo.HWOPSGroupList[i].Address, instOPSGroupInfo.HWOPSGroupList[i].DeviceInfoList[j].CanDisarm));
						}
						devicesNode.Add(guoGroupsNode);
					}
				ACallback.SetProgress(maxCount, maxCount);
				return new TExportHelper(devicesNode, groupingInfo, groupingXMLInfo, GUOInfo);
			}
			catch (Exception E)
			{
				BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка в SaveTreeToFile: " + E.Message);
				return null;
			}
		}
	}
}
