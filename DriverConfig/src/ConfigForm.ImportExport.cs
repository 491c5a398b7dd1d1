/*
 * Imports a device tree from parsed XML and exports it back, both as background tasks that report
 * progress through an IExtConfigAsyncCallback. LoadTreeFromFile works through prepared lists of
 * items to change, add and delete. It reuses or creates device nodes and applies their Params,
 * Name, Address and ID values. It then rebuilds group membership by joining Groups/Group IDs with
 * GroupingID attributes, refills the driver's GUO groups and removes the nodes marked for
 * deletion. SaveTreeToFile writes the tree into a Config element and returns lookup tables in a
 * TExportHelper. GetGroupsForSaveToFile must then run on that helper to add the GroupingID,
 * GUOAddr and CanDisarmInGUO attributes the import reads back.
 */
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using Jaldevan.Bastion.Com;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Threading.Tasks;

namespace DriverConfig
{
  public sealed partial class ConfigForm : Form, IExtConfigAsyncCallback
	{
		//
		// Загруз конфигурации из XML файла
		//
    // AIsLoadConfigOnStart - Загружена ли конфигурация с диска
    public Task<Tuple<bool, bool>> LoadTreeFromFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback, System.Threading.CancellationToken ACancel
      , List<TAddOrChangeItem> AChangingList, List<TAddOrChangeItem> AAddingList, List<TDeviceNodeData> ADeletingList
      , List<Tuple<int, bool>> AGUOList, Dictionary<string, TDeviceNodeData> AIDs, bool AIsNeedToRename, bool AIsLoadConfigOnStart)
    {
      // The body runs on a thread-pool thread. ACancel only stops the task from starting when it
      // is already cancelled, because the body never checks it. Item1 of the result is true only
      // when the whole run finished without an exception. Item2 tells whether anything in the tree
      // or the GUO groups changed, and after an exception it still reflects the changes made
      // before it.
      return Task<Tuple<bool, bool>>.Factory.StartNew(() =>
      {
        bool _workResult = false;
        bool _changed = false;
        try
        {
          // Reused add items are counted in the change pass instead of the add pass. So when every
          // add item has DevType and Address, the counter ends at exactly this total.
          int _maxCount = AChangingList.Count + AAddingList.Count + ADeletingList.Count;
          int _counter = 0;
          if (ACallback != null)
            ACallback.SetProgress(_counter, _maxCount);

          // (GroupingID, device) pairs, meaning the device is a member of the group with that ID.
          List<Tuple<int, TDeviceNodeData>> _groupList = new List<Tuple<int, TDeviceNodeData>>();
          // (GUOAddr, device, CanDisarmInGUO) triples, used further down to refill the driver's
          // hardware groups.
          List<Tuple<int, TDeviceNodeData, bool>> _guoGroupList = new List<Tuple<int, TDeviceNodeData, bool>>();
          // (Groups/Group ID, device) pairs, meaning the device owns the group. Its GroupedList
          // receives every member that carries the same GroupingID.
          List<Tuple<int, TDeviceNodeData>> _guoAssignGroupList = new List<Tuple<int, TDeviceNodeData>>();

          // Запилить список устройств, которые надо удалить
          // А с ними и список групп, который в них содержатся
          // И удалить их из списка
          // А потом всё, что осталось уже удалить
          if (ADeletingList.Count > 0)
          {
            // Children of a node about to be deleted that carry ParentDeviceNodeForIDs are moved
            // under that node first, so the final deletion pass does not take them along.
            // ParentDeviceNodeForIDs is then cleared, which keeps the ID handling in the change
            // pass from moving them a second time.
            foreach (var _deleting in ADeletingList)
            {
              foreach (var _changing in AChangingList)
              {
                if (_changing.DeviceNodeData?.Parent == _deleting && _changing.ParentDeviceNodeForIDs != null)
                {
                  // The BSubDevice parent link and the tree link are updated together so both
                  // point to the same new parent.
                  _changing.DeviceNodeData.BSubDevice.ParentDevice = _changing.ParentDeviceNodeForIDs.BSubDevice;
                  _changing.DeviceNodeData.Parent.Remove(_changing.DeviceNodeData);
                  _changing.ParentDeviceNodeForIDs.Add(_changing.DeviceNodeData);
                  _changing.ParentDeviceNodeForIDs.IsChanged = true;
                  if (_changing.ParentDeviceNodeForIDs.Parent != null)
                    _changing.ParentDeviceNodeForIDs.Parent.IsChanged = true;
                  _changing.ParentDeviceNodeForIDs = null;
                }
              }
            }
          }

          // Сделать первую загрузку только для устройств, которых ещё нет в дереве
          for (int _index = 0; _index < AAddingList.Count; _index++)
          {
            // Делать, только если есть все необходимые параметры в XML, иначе не делать
            if (AAddingList[_index].XMLNode.Attributes != null // У XML-ноды должны быть аттрибуты
              && AAddingList[_index].XMLNode.Attributes["DevType"] != null // Аттрибут типа устройства 
              && AAddingList[_index].XMLNode.Attributes["Address"] != null) // Аттрибут адреса устройства
            {
              // Если нет данных по устройству и аттрибута нет - есть ошибка
              if (AAddingList[_index].DeviceNodeData == null && AAddingList[_index].ParentJustNowAddedNode == null)
                BastionCommonConst.TLogCommonFunc.ErrorMes("Отладка: не задан родительский узел для XML-ноды " + AAddingList[_index].XMLNode.OuterXml);

              // Если нет устройсва по определённому адресу, то пытаемся создать
              bool _create = true;

              // Если нет ссылки на узел, то нужно его получить по другой ссылке
              if (AAddingList[_index].DeviceNodeData == null)
              {
                // An item without a node of its own starts from its parent item's node. The add
                // pass has already replaced that node with the created or reused device when the
                // parent item came earlier in the list, so parents must precede their children in
                // AAddingList.
                AAddingList[_index].DeviceNodeData = AAddingList[_index].ParentJustNowAddedNode.DeviceNodeData;

                // Попробовать найти сразу в дереве
                // Если у текущего узла нет подузлов в дереве, то и нечего 
                for (int _innerIndex = 0; _innerIndex < AAddingList[_index].DeviceNodeData.Count; _innerIndex++)
                {
                  // Нашли! 
                  // Проверить, можно ли его менять
                  // (в будущем могут быть оригинально созданные узлы - 
                  // шлейф, например, с одинаковыми портами, т.к. по ним не распознать
                  if (AAddingList[_index].DeviceNodeData[_innerIndex].ParsedElement.IsDefaultNode
                    && AAddingList[_index].DeviceNodeData[_innerIndex].DevType == int.Parse(AAddingList[_index].XMLNode.Attributes["DevType"].Value)
                    && AAddingList[_index].DeviceNodeData[_innerIndex].Addr == int.Parse(AAddingList[_index].XMLNode.Attributes["Address"].Value))
                  {
                    // A default child with the same DevType and Address is reused instead of
                    // created, and from here DeviceNodeData points at that child.
                    AAddingList[_index].DeviceNodeData = AAddingList[_index].DeviceNodeData[_innerIndex];

                    // Нашли дочерние элементы, которые можно менять?
                    for (int _nodeIndex = 0; _nodeIndex < AAddingList[_index].XMLNode.ChildNodes.Count; _nodeIndex++)
                    {
                      // Element names are lowercased first, so Params and PARAMS both match.
                      switch (AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].Name.ToLower())
                      {
                        case "params":
                          for (int _InnerParams = 0; _InnerParams < AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                          {
                            XmlNode _node = AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                            if (_node.Attributes != null && _node.Attributes["ID"] != null) // JALDEVAN-102
                            {
                              // Known parameters are overwritten only when the text differs, so an
                              // unchanged value leaves IsChanged and _changed as they were.
                              TParam _param = AAddingList[_index].DeviceNodeData.GetParamByID(_node.Attributes["ID"].Value);
                              if (_param != null)
                              {
                                if (_param.Value != _node.InnerText)
                                {
                                  _param.Value = _node.InnerText;
                                  AAddingList[_index].DeviceNodeData.IsChanged = true;
                                  _changed = true;
                                }
                              }
                              // JALDEVAN-102
                              // тут может приходить устройство без ID, что IoT и должно попасть
                              // Нам незачем его отлавливать, но в будущем может понадобиться 
                              // В этом месте использоваться
                              else if (_node.Attributes["ID"].Value == "ID") 
                                AAddingList[_index].DeviceNodeData.Params.Add(new TParam("ID", _node.InnerText, "Уникальный идентификатор"));
                            }
                          }
                          break;
                        case "groups":
                          for (int _InnerParams = 0; _InnerParams < AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                          {
                            XmlNode _node = AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                            // Group ownership is only recorded here. Members are attached after
                            // all passes, once every GroupingID is known.
                            if (_node.Name.ToLower() == "group" && _node.Attributes != null && _node.Attributes["ID"] != null)
                              _guoAssignGroupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(_node.Attributes["ID"].Value), AAddingList[_index].DeviceNodeData));
                          }
                          break;
                      }
                    }

                    // The reused item goes to the front of the change list, where its GroupingID,
                    // GUOAddr, name and remaining values are applied like those of any existing
                    // device. It stays in AAddingList but skips the add-pass progress step, since
                    // the change pass counts it.
                    AChangingList.Insert(0, AAddingList[_index]);
                    _create = false;
                    break;
                  }
                }
              }

              // Reached when no default child matched, or when the item already had
              // DeviceNodeData. In both cases that node becomes the parent of the new device.
              if (_create)
              {
                // The template is searched among the children of the parent's own XML definition,
                // so only device types listed there can be created.
                XmlNode _template = GetTemplateFromImportNode(int.Parse(AAddingList[_index].XMLNode.Attributes["DevType"].Value), int.Parse(AAddingList[_index].XMLNode.Attributes["Address"].Value)
                  , AAddingList[_index].DeviceNodeData.ParsedElement.XMLNode);

                if (_template != null)
                {
                  _changed = true;
                  // The token of this new source is passed to the constructor and is not cancelled
                  // anywhere here.
                  CancellationTokenSource _cts = new CancellationTokenSource();
                  string _name = "";
                  if (AAddingList[_index].XMLNode.Attributes["Name"] != null)
                    _name = AAddingList[_index].XMLNode.Attributes["Name"].Value;
                  // The new node hangs under the item's current DeviceNodeData and takes the
                  // file's Address and Name. Name is an empty string when the attribute is absent.
                  TDeviceNodeData _deviceNodeData = new TDeviceNodeData(this, AAddingList[_index].DeviceNodeData, null, _template, _cts.Token, true
                    , int.Parse(AAddingList[_index].XMLNode.Attributes["Address"].Value), _name, AIsLoadConfigOnStart);

                  // Replacing DeviceNodeData lets later items whose ParentJustNowAddedNode is this
                  // item place their own devices under the new node.
                  AAddingList[_index].DeviceNodeData = _deviceNodeData;

                  // Закинуть в группы, если задано
                  if (AAddingList[_index].XMLNode.Attributes["GroupingID"] != null)
                    _groupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(AAddingList[_index].XMLNode.Attributes["GroupingID"].Value), _deviceNodeData));

                  // Закинуть в группы ГУО, если задано
                  bool _canDisarm = false;
                  // CanDisarmInGUO defaults to false and is stored only together with a GUOAddr.
                  // bool.Parse accepts True or False in any letter case and throws on anything
                  // else, which ends the whole load in the catch below.
                  if (AAddingList[_index].XMLNode.Attributes["CanDisarmInGUO"] != null)
                    _canDisarm = bool.Parse(AAddingList[_index].XMLNode.Attributes["CanDisarmInGUO"].Value);
                  if (AAddingList[_index].XMLNode.Attributes["GUOAddr"] != null)
                    _guoGroupList.Add(new Tuple<int, TDeviceNodeData, bool>(int.Parse(AAddingList[_index].XMLNode.Attributes["GUOAddr"].Value), _deviceNodeData, _canDisarm));

                  // Нашли дочерние элементы, которые можно менять?
                  for (int _nodeIndex = 0; _nodeIndex < AAddingList[_index].XMLNode.ChildNodes.Count; _nodeIndex++)
                  {
                    switch (AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].Name.ToLower())
                    {
                      case "params":
                        for (int _InnerParams = 0; _InnerParams < AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                        {
                          XmlNode _node = AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                          if (_node.Attributes != null && _node.Attributes["ID"] != null) // JALDEVAN-102
                          {
                            TParam _param = _deviceNodeData.GetParamByID(_node.Attributes["ID"].Value);
                            if (_param != null)
                            {
                              if (_param.Value != _node.InnerText)
                              {
                                // A differing value sets only IsChanged here, because _changed is
                                // already true from the start of this branch.
                                _param.Value = _node.InnerText;
                                AAddingList[_index].DeviceNodeData.IsChanged = true;
                              }
                            }
                            // JALDEVAN-102
                            // тут может приходить устройство без ID, что IoT и должно попасть
                            // Нам незачем его отлавливать, но в будущем может понадобиться 
                            // В этом месте использоваться
                            else if (_node.Attributes["ID"].Value == "ID")
                              _deviceNodeData.Params.Add(new TParam("ID", _node.InnerText, "Уникальный идентификатор"));
                          }
                        }
                        break;
                      case "groups":
                        for (int _InnerParams = 0; _InnerParams < AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                        {
                          XmlNode _node = AAddingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                          if (_node.Name.ToLower() == "group" && _node.Attributes != null && _node.Attributes["ID"] != null)
                            _guoAssignGroupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(_node.Attributes["ID"].Value), _deviceNodeData));
                        }
                        break;
                    }
                  }
                }
                else
                {
                  BastionCommonConst.TLogCommonFunc.ErrorMes("Отладка: не найден шаблон для XML-ноды " + AAddingList[_index].XMLNode.OuterXml);
                }

                // A device without a template is logged and skipped, but it still counts as one
                // progress step.
                _counter++;
                if (ACallback != null)
                  ACallback.SetProgress(_counter, _maxCount);
              }
            }
          }

          // Собрать данные в обратном направлении 
          // Почему в обратную сторону? Потому что иначе сбивается список
          for (int _index = AChangingList.Count - 1; _index >= 0; _index--)
          {
            // Закинуть в группы, если задано
            if (AChangingList[_index].XMLNode.Attributes != null && AChangingList[_index].XMLNode.Attributes["GroupingID"] != null)
              _groupList.Add(new Tuple<int, TDeviceNodeData>(int.Parse(AChangingList[_index].XMLNode.Attributes["GroupingID"].Value), AChangingList[_index].DeviceNodeData));

            // Закинуть в группы ГУО, если задано
            bool _canDisarm = false;
            // Reused items get their GroupingID and GUOAddr collected here, because the add pass
            // gathers them only for newly created devices.
            if (AChangingList[_index].XMLNode.Attributes["CanDisarmInGUO"] != null)
              _canDisarm = bool.Parse(AChangingList[_index].XMLNode.Attributes["CanDisarmInGUO"].Value);
            if (AChangingList[_index].XMLNode.Attributes != null && AChangingList[_index].XMLNode.Attributes["GUOAddr"] != null)
              _guoGroupList.Add(new Tuple<int, TDeviceNodeData, bool>(int.Parse(AChangingList[_index].XMLNode.Attributes["GUOAddr"].Value), AChangingList[_index].DeviceNodeData, _canDisarm));

            // ChangeParent moves the device under the node that the add pass created or reused for
            // its parent item.
            if (AChangingList[_index].ParentJustNowAddedNode != null)
              AChangingList[_index].ChangeParent(AChangingList[_index].ParentJustNowAddedNode.DeviceNodeData);

            // Прочитать все данные из XML
            if (AIsNeedToRename && AChangingList[_index].XMLNode.Attributes?["Name"] != null && AChangingList[_index].DeviceNodeData.Name != AChangingList[_index].XMLNode.Attributes["Name"].Value)
            {
              // Renaming happens only when AIsNeedToRename is set. The name is copied to
              // BSubDevice as well, so both hold the same value.
              AChangingList[_index].DeviceNodeData.Name = AChangingList[_index].XMLNode.Attributes["Name"].Value;
              AChangingList[_index].DeviceNodeData.BSubDevice.Name = AChangingList[_index].DeviceNodeData.Name;
              AChangingList[_index].DeviceNodeData.IsChanged = true;
              _changed = true;
            }

            for (int _nodeIndex = 0; _nodeIndex < AChangingList[_index].XMLNode.ChildNodes.Count; _nodeIndex++)
            {
              switch (AChangingList[_index].XMLNode.ChildNodes[_nodeIndex].Name.ToLower())
              {
                case "params":
                  // The member list is cleared whenever the item has a Params element, so
                  // membership is rebuilt from the file's GroupingID attributes after this loop.
                  // An item without Params keeps its old members.
                  AChangingList[_index].DeviceNodeData.GroupedList.Clear();
                  for (int _InnerParams = 0; _InnerParams < AChangingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                  {
                    XmlNode _node = AChangingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                    if (_node.Attributes != null && _node.Attributes["ID"] != null) // JALDEVAN-102
                    {
                      // Особые параметры
                      if (_node.Attributes["ID"].Value == "Name" & AIsNeedToRename && _node.InnerText != "" && _node.InnerText != AChangingList[_index].DeviceNodeData.Name)
                      {
                        // A Param with ID Name renames the device just like the Name attribute
                        // does, but an empty text never clears the name.
                        AChangingList[_index].DeviceNodeData.Name = _node.InnerText;
                        AChangingList[_index].DeviceNodeData.BSubDevice.Name = _node.InnerText;
                        AChangingList[_index].DeviceNodeData.IsChanged = true;
                        _changed = true;
                      }
                      // Address is compared as text with the current number. Text that does not
                      // parse as an integer is ignored.
                      if (_node.Attributes["ID"].Value == "Address" && _node.InnerText != AChangingList[_index].DeviceNodeData.Addr.ToString())
                      {
                        int _newAddress;
                        if (int.TryParse(_node.InnerText, out _newAddress))
                        {
                          AChangingList[_index].DeviceNodeData.Addr = _newAddress;
                          AChangingList[_index].DeviceNodeData.BSubDevice.Address = _newAddress;
                          AChangingList[_index].DeviceNodeData.IsChanged = true;
                          _changed = true;
                        }
                      }

                      // The ID parameter is excluded here and handled below, where a new ID is
                      // accepted only when AIDs does not already contain it.
                      TParam _param = AChangingList[_index].DeviceNodeData.GetParamByID(_node.Attributes["ID"].Value);
                      if (_param != null
                        && _param.ID != "ID"
                        && _param.Value != _node.InnerText)
                      {
                        _param.Value = _node.InnerText;
                        AChangingList[_index].DeviceNodeData.IsChanged = true;
                        _changed = true;
                      }

                      // A Param with ID ID triggers identity handling. It makes sure an ID
                      // parameter exists, moves the device to ParentDeviceNodeForIDs when that is
                      // set, and takes Addr, DevType and ID from the item's own getters rather
                      // than from this node's text.
                      if (_node.Attributes["ID"].Value == "ID")
                      {
                        if (AChangingList[_index].DeviceNodeData.GetParamByID("ID") == null)
                        {
                          AChangingList[_index].DeviceNodeData.Params.Add(new TParam("ID", _node.InnerText, "Уникальный идентификатор"));
                          AChangingList[_index].DeviceNodeData.IsChanged = true;
                          _changed = true;
                        }
                        // Only items the deletion pre-pass did not handle still have
                        // ParentDeviceNodeForIDs at this point.
                        if (AChangingList[_index].ParentDeviceNodeForIDs != null)
                        {
                          AChangingList[_index].DeviceNodeData.BSubDevice.ParentDevice = AChangingList[_index].ParentDeviceNodeForIDs.BSubDevice;
                          AChangingList[_index].DeviceNodeData.Parent.Remove(AChangingList[_index].DeviceNodeData);
                          AChangingList[_index].ParentDeviceNodeForIDs.Add(AChangingList[_index].DeviceNodeData);
                        }
                        // Особенность адреса и типа устройства в том, что они не могут быть отделены от ID
                        // Т.е. если нет одного из этого, то зачем он нам

                        int _newAddress = -1;
                        // A failed parse skips the update, and a parsed -1 is treated as no value.
                        // For example, GetAddr returning "5" for a device at 3 moves it to address
                        // 5 on both the node and BSubDevice.
                        if (int.TryParse(AChangingList[_index].GetAddr(), out _newAddress))
                          if (_newAddress != -1 && _newAddress != AChangingList[_index].DeviceNodeData.Addr)
                          {
                            AChangingList[_index].DeviceNodeData.Addr = _newAddress;
                            AChangingList[_index].DeviceNodeData.BSubDevice.Address = _newAddress;
                          }
                        int _newDevType = -1;
                        if (int.TryParse(AChangingList[_index].GetDevType(), out _newDevType))
                          if (_newDevType != -1 && _newDevType != AChangingList[_index].DeviceNodeData.DevType)
                          {
                            AChangingList[_index].DeviceNodeData.DevType = _newDevType;
                            AChangingList[_index].DeviceNodeData.BSubDevice.DevType = _newDevType;
                            // IconIndex is set to the same number as DevType.
                            AChangingList[_index].DeviceNodeData.ParsedElement.IconIndex = _newDevType;
                          }
                        string _newID = AChangingList[_index].GetID();
                        // An empty ID, or one already present in AIDs, leaves the current ID
                        // unchanged.
                        if (_newID != "" && !AIDs.ContainsKey(_newID))
                        {
                          // Обновить ID устройства
                          var _paramID = AChangingList[_index].DeviceNodeData.GetParamByID(_node.Attributes["ID"].Value);
                          if (_paramID != null && _newID != _paramID.Value)
                          {
                            _paramID.Value = _newID;
                            AChangingList[_index].DeviceNodeData.IsChanged = true;
                            _changed = true;
                          }
                        }
                        // Identity handling marks the device, its parent and the ID parent as
                        // changed, even when no value differed.
                        AChangingList[_index].DeviceNodeData.IsChanged = true;
                        AChangingList[_index].DeviceNodeData.Parent.IsChanged = true;
                        if (AChangingList[_index].ParentDeviceNodeForIDs != null)
                        {
                          AChangingList[_index].ParentDeviceNodeForIDs.IsChanged = true;
                          if (AChangingList[_index].ParentDeviceNodeForIDs.Parent != null)
                            AChangingList[_index].ParentDeviceNodeForIDs.Parent.IsChanged = true;
                        }
                        _changed = true;
                      }
                    }
                  }
                  break;
                case "groups":
                  for (int _InnerParams = 0; _InnerParams < AChangingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes.Count; _InnerParams++)
                  {
                    XmlNode _node = AChangingList[_index].XMLNode.ChildNodes[_nodeIndex].ChildNodes[_InnerParams];
                    if (_node.Name.ToLower() == "group" && _node.Attributes != null && _node.Attributes["ID"] != null) // JALDEVAN-102
                    {
                      // A reused default node had its groups collected in the first pass already.
                      var _assign = new Tuple<int, TDeviceNodeData>(int.Parse(_node.Attributes["ID"].Value), AChangingList[_index].DeviceNodeData);
                      if (!_guoAssignGroupList.Contains(_assign))
                        _guoAssignGroupList.Add(_assign);
                      // Every group element marks the load as changed, even when the assignment
                      // was already known.
                      _changed = true;
                    }
                  }
                  break;
              }
            }

            // Reused items from the add pass are counted here, which keeps the total equal to
            // _maxCount.
            _counter++;
            if (ACallback != null)
              ACallback.SetProgress(_counter, _maxCount);
          }

          // Owners are joined with members on the group ID. For example, a device with
          // Groups/Group ID 2 gets every device whose GroupingID is 2 added to its GroupedList. An
          // owner whose ID has no members gets nothing.
          for (int _index = 0; _index < _guoAssignGroupList.Count; _index++)
            for (int _innerIndex = 0; _innerIndex < _groupList.Count; _innerIndex++)
              if (_guoAssignGroupList[_index].Item1 == _groupList[_innerIndex].Item1)
              {
                _guoAssignGroupList[_index].Item2.GroupedList.Add(_groupList[_innerIndex].Item2);
                _changed = true;
              }

          // Обработать группы ГУО
          bool _changedGUOGroup = false;
          List<IBHWOPSGroup> _AddOrChangedGroups = new List<IBHWOPSGroup>();
          // Without OPSGroupInfo on the driver, the whole GUO step is skipped and the driver is
          // not marked.
          var _list = ADevice.Driver.OPSGroupInfo;
          if (_list != null)
          {
            // Обработать найденные
            for (int _index = 0; _index < AGUOList.Count; _index++)
            {
              IBHWOPSGroup _current = null;
              // Each AGUOList entry is matched by address to an existing hardware group. An
              // unmatched address gets a new group created with the entry's flag and a name built
              // from the address.
              for (int _innerIndex = 0; _innerIndex < _list.HWOPSGroupList.Count; _innerIndex++)
                if (_list.HWOPSGroupList[_innerIndex].Address == AGUOList[_index].Item1)
                {
                  _current = _list.HWOPSGroupList[_innerIndex];
                  _AddOrChangedGroups.Add(_current);
                  break;
                }
              if (_current == null)
              {
                _current = _list.HWOPSGroupList.Add(AGUOList[_index].Item1, AGUOList[_index].Item2);
                _current.Name = "Аппаратная группа " + AGUOList[_index].Item1.ToString();
                _AddOrChangedGroups.Add(_current);
                _changed = true;
                _changedGUOGroup = true;
              }
              // The device list of each listed group is rebuilt from scratch out of _guoGroupList,
              // so devices not carrying that GUOAddr in the file leave the group. For example,
              // with GUOAddr 4 on two devices, group 4 ends with exactly those two, each with its
              // own CanDisarmInGUO flag.
              _current.DeviceInfoList.Clear();
              for (int _innerIndex = 0; _innerIndex < _guoGroupList.Count; _innerIndex++)
              {
                if (_guoGroupList[_innerIndex].Item1 == _current.Address)
                {
                  _current.DeviceInfoList.Add(_guoGroupList[_innerIndex].Item2.BSubDevice, _guoGroupList[_innerIndex].Item3);
                  _changed = true;
                  _changedGUOGroup = true;
                }
              }
            }

            // Удалить ненужное
            if (_changedGUOGroup)
              for (int _index = _list.HWOPSGroupList.Count - 1; _index > 0; _index--)
              {
                // _found stays true only when no listed group has this address, and such a group
                // is deleted. The walk runs from the end so a deletion does not shift the groups
                // still to be checked, and it stops before index 0.
                bool _found = true;
                for (int i = 0; i < _AddOrChangedGroups.Count; i++)
                  if (_AddOrChangedGroups[i].Address == _list.HWOPSGroupList[_index].Address)
                  {
                    _found = false;
                    break;
                  }
                if (_found)
                {
                  _list.HWOPSGroupList.DeleteGroup(_list.HWOPSGroupList[_index]);
                  _changed = true;
                  _changedGUOGroup = true;
                }
              }
          }

          // Если обнаружены изменения с ГУО, то пометить драйвер как изменённый
          if (_changedGUOGroup)
            ADevice.Driver.IsChanged = true;

          // Удалить всё, что не задействовано в конфигурации 
          // отсюда идти снизу наверх - так как если выдернуть посередине - то и всё, что в нём, так же будет удалено
          for (int _index = ADeletingList.Count - 1; _index >= 0; _index--)
          {
            // ADeletingList is handled from its end. The |= keeps _changed set once any deletion
            // reports a change.
            _changed |= RecurseDeleteAllChilds(ADeletingList[_index]);
            _counter++;
            if (ACallback != null)
              ACallback.SetProgress(_counter, _maxCount);
          }

          // Reached only when every step above ran without an exception.
          _workResult = true;
        }
        catch (Exception _ex)
        {
          // Any exception, including a failed int.Parse or bool.Parse of an attribute, stops the
          // load here with the tree left partly updated.
          BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка в общем создателе дерева устройств: " + _ex.Message);
        }

        return new Tuple<bool, bool>(_workResult, _changed);
      }, ACancel);
    }

    // Получить XML-ноду из ноду со списком по устройству
    private XmlNode GetTemplateFromImportNode(int ADevType, int AAddr, XmlNode AXMLNode)
    {
      // Returns the first direct child named Node or DefaultNode whose DevType matches and whose
      // Address either matches or is absent, since a child without Address matches any address.
      // For example, for DevType 5 and Address 3, a DevType 5 child without Address wins if it
      // comes before one with Address 3. Returns null when nothing matches.
      for (int _index = 0; _index < AXMLNode.ChildNodes.Count; _index++)
      {
        XmlNode _node = AXMLNode.ChildNodes[_index];
        // Names are compared case-sensitively here, unlike the lowercased element names in the
        // load.
        if (_node.Name == "Node" || _node.Name == "DefaultNode")
          if (_node.Attributes["DevType"] != null && int.Parse(_node.Attributes["DevType"].Value) == ADevType)
            if (_node.Attributes["Address"] != null)
            {
              if (int.Parse(_node.Attributes["Address"].Value) == AAddr)
                return _node;
            }
            else
              return _node;
      }
      return null;
    }

    // Удалить из дерева все потомков, что не найдены
    private bool RecurseDeleteAllChilds(TDeviceNodeData ADeviceNode)
    {
      bool _result = false;
      if (!ADeviceNode.ParsedElement.IsDefaultNode) // Здесь не вырываем, а обходим
      {
        // Only non-default nodes are taken out of groups and params, and only they make the result
        // true. Default nodes still have their children visited.
        RecurseDeleteDeviceWithChildsFromGroups(ADeviceNode);
        DeleteDeviceFromParams(ADeviceNode);
        _result = true;
      }

      // Every child is visited, from the last, since each one leaves this list as it is removed.
      for (int _index = ADeviceNode.Count - 1; _index >= 0; _index--)
        _result = RecurseDeleteAllChilds(ADeviceNode[_index]) || _result;

      // The parent is marked before Remove, while this node is still attached to it.
      if (ADeviceNode.Parent != null)
        ADeviceNode.Parent.IsChanged = true;
      // The node is detached even when it is a default node. The result only tells whether some
      // non-default node was in the subtree.
      ADeviceNode.Remove();
      return _result;
    }

    //
    // Выгруз конфигурации в XML файл
    //

		/// <summary>
		/// Конфигурация в XML файл
		/// </summary>
    public Task<TExportHelper> SaveTreeToFile(TDeviceNodeData ADevice, IExtConfigAsyncCallback ACallback
      , System.Threading.CancellationToken ACancel)
		{
			// ACallback is used without a null check, so a null callback ends the export in the
			// catch with a null result.
			return Task<TExportHelper>.Factory.StartNew(() =>
			{
				try
				{
          // 1) Рекурсивный обход всех устройств
          // Собрать все XMLElement'ы для каждого устройства
          // Что не DefaultNode, добавить в добавки на основании доп информации
          ACallback.SetProgress(0, 100);
          // The total is the number of nodes below ADevice plus 20. The walk reports progress
          // through the form's own SetProgress rather than ACallback, and the final call brings
          // ACallback to the total.
          int _maxCount = RecurseGetCountOfNodes(ADevice) + 20;

          // Config is the document root. ADevice's own Params and Groups go directly into it,
          // while each descendant becomes a nested Node element.
          XElement _xmlTree = new XElement("Config");
          List<Tuple<int, TDeviceNodeData>> _groupList = new List<Tuple<int, TDeviceNodeData>>(); // Временная табличка имён групп с XML-данными устройства
          List<Tuple<XElement, TDeviceNodeData>> _devicesList = new List<Tuple<XElement, TDeviceNodeData>>(); // Табличка всех XML-данных по устройствам
          // The group counter starts at 0 and is shared through ref, so the first group written
          // gets ID 1.
          int _groupID = 0;
          RecurseSaveTreeToFile(ADevice, 0, _maxCount, _xmlTree, ref _groupID, ref _groupList, ref _devicesList);

					// 3) Записать данные по группам ГУО
          List<Tuple<int, int, bool>> _guoDeviceInfoList = new List<Tuple<int, int, bool>>();
          // Node elements cannot carry GUO data yet, so membership is collected as (device SDN,
          // group address, CanDisarm) triples for GetGroupsForSaveToFile.
          IBHWOPSGroupInfo _list = ADevice.Driver.OPSGroupInfo;
          if (_list != null)
            if (_list.HWOPSGroupList.Count > 0)
            {
              XElement _guoXMLGroup = new XElement("GUOGroups");
              for (int _indexGroups = 0; _indexGroups < _list.HWOPSGroupList.Count; _indexGroups++)
              {
                // Each hardware group is written with its name, address and CanModify flag; its
                // devices are recorded separately below.
                _guoXMLGroup.Add(new XElement("GUOGroup",
                  new XAttribute("Name", _list.HWOPSGroupList[_indexGroups].Name),
                  new XAttribute("Addr", _list.HWOPSGroupList[_indexGroups].Address),
                  new XAttribute("CanModify", _list.HWOPSGroupList[_indexGroups].CanModify)));
                for (int _indexInList = 0; _indexInList < _list.HWOPSGroupList[_indexGroups].DeviceInfoList.Count; _indexInList++)
                  _guoDeviceInfoList.Add(new Tuple<int, int, bool>(_list.HWOPSGroupList[_indexGroups].DeviceInfoList[_indexInList].Device.SDN,
                    _list.HWOPSGroupList[_indexGroups].Address, _list.HWOPSGroupList[_indexGroups].DeviceInfoList[_indexInList].CanDisarm));
              }
              _xmlTree.Add(_guoXMLGroup);
            }

          ACallback.SetProgress(_maxCount, _maxCount);
          // The caller passes this helper to GetGroupsForSaveToFile to finish the device
          // attributes.
          return new TExportHelper(_xmlTree, _groupList, _devicesList, _guoDeviceInfoList);
        }
				catch (Exception _ex)
				{
					BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка в SaveTreeToFile: " + _ex.Message);
				}
				return null;
			}, ACancel);
		}

    // Посчитать дочерние ноды 
    private int RecurseGetCountOfNodes(TDeviceNodeData ADevice)
    {
      // Counts descendants only, not ADevice itself. For example, a root with 2 children, one of
      // which has 3 children, gives 2 + 3 + 0 = 5.
      int _counter = ADevice.Count;
      for (int _index = 0; _index < ADevice.Count; _index++)
        _counter += RecurseGetCountOfNodes(ADevice[_index]);
      return _counter;
    }

    // Рекурсивный обход узла
    private void RecurseSaveTreeToFile(TDeviceNodeData ADevice, int ACounter, int AMaxCount, XElement AXMLTree, ref int AGroupID
      , ref List<Tuple<int, TDeviceNodeData>> AGroupList, ref List<Tuple<XElement, TDeviceNodeData>> AXMLNodeDevicesList)
    {
      // 1) Сделать Params
      bool _nonDefaultStuff = false;
      // DevType and Address are left out because they are written as attributes of the Node
      // element. An empty Params element is never added.
      XElement _xmlParams = new XElement("Params");

      // Итак, что нужно сохранять? То, что не равно DevType и Address
      for (int _index = 0; _index < ADevice.Params.Count; _index++)
        if (ADevice.Params[_index].ID != "DevType" && ADevice.Params[_index].ID != "Address")
        {
          _xmlParams.Add(new XElement("Param", new XAttribute("ID", ADevice.Params[_index].ID), ADevice.Params[_index].Value));
          _nonDefaultStuff = true;
        }

      if (_nonDefaultStuff)
        AXMLTree.Add(_xmlParams);

      // 2) Сделать Group
      if (ADevice.GroupedList.Count > 0)
      {
        // Only one Group element is written per device, and it marks that device as the owner. Its
        // members receive the matching GroupingID later from AGroupList.
        XElement _xmlGroups = new XElement("Groups");
        // The ID is the next value of a counter shared by the whole walk, so every group in the
        // file gets its own ID. For example, the first device with members writes Group ID 1 and
        // the next one Group ID 2.
        AGroupID++;
        _xmlGroups.Add(new XElement("Group", new XAttribute("ID", AGroupID)));
        AXMLTree.Add(_xmlGroups);
        for (int _index = 0; _index < ADevice.GroupedList.Count; _index++)
          AGroupList.Add(new Tuple<int, TDeviceNodeData>(AGroupID, ADevice.GroupedList[_index]));
      }

      // 3) Проверить дочерние узлы, если есть дочерний узел
      // Если да, то сделать ноду устройства, забрать информацию по нему, 
      // и передать дочерний узел в рекурсию
      for (int _index = 0; _index < ADevice.Count; _index++)
      {
        // Each child becomes a Node element with DevType, Address and Name attributes. It is
        // recorded together with its device so GroupingID, GUOAddr and CanDisarmInGUO can be added
        // to it later.
        XElement _xmlCurrent = new XElement("Node", new XAttribute("DevType", ADevice[_index].DevType),
          new XAttribute("Address", ADevice[_index].Addr), new XAttribute("Name", ADevice[_index].Name));
        AXMLNodeDevicesList.Add(new Tuple<XElement, TDeviceNodeData>(_xmlCurrent, ADevice[_index]));
        // ACounter is a value parameter, so each call counts on from its parent's value. For
        // example, when the root's first child has two children, the calls report 1, then 2 and 3
        // for the grandchildren, then 2 for the root's second child.
        ACounter++;
        SetProgress(ACounter, AMaxCount);

          RecurseSaveTreeToFile(ADevice[_index], ACounter, AMaxCount, _xmlCurrent, ref AGroupID, ref AGroupList, ref AXMLNodeDevicesList);
          // The child element is appended after its recursion, so its own Params, Groups and Nodes
          // are already inside it.
          AXMLTree.Add(_xmlCurrent);
      }
    }

    public Task<bool> GetGroupsForSaveToFile(TExportHelper AExport, TCallbackObject ACallback, System.Threading.CancellationToken ACancel)
    {
      // Requires the TExportHelper from SaveTreeToFile. Returns true when all attributes were
      // written and false after a logged exception.
      return Task<bool>.Factory.StartNew(() =>
      {
        try
        {
          // The total is one step per (entry, device) pair in each phase. For example, 2 group
          // entries, 3 GUO entries and 4 devices give 2*4 + 3*4 = 20.
          int _maxCount = AExport.GroupList.Count * AExport.DevicesXMLNodeList.Count + 
            AExport.GUOGroupList.Count * AExport.DevicesXMLNodeList.Count;
          int _counter = 0;
          ACallback.SetProgress(_counter, _maxCount);

          for (int _indexGroup = 0; _indexGroup < AExport.GroupList.Count; _indexGroup++)
          {
            for (int _indexDevice = 0; _indexDevice < AExport.DevicesXMLNodeList.Count; _indexDevice++)
            {
              // Matching the device links a member to its Node element. A device in several groups
              // keeps the last GroupingID, since SetAttributeValue replaces the attribute.
              if (AExport.GroupList[_indexGroup].Item2 == AExport.DevicesXMLNodeList[_indexDevice].Item2)
                AExport.DevicesXMLNodeList[_indexDevice].Item1.SetAttributeValue("GroupingID", AExport.GroupList[_indexGroup].Item1);

              // For example, with 4 devices, group entry 1 and device 2 give 1*4 + 2 + 1 = 7.
              _counter = _indexGroup * AExport.DevicesXMLNodeList.Count + _indexDevice + 1;
              ACallback.SetProgress(_counter, _maxCount);
            }
          }

          // The GUO phase continues from where the group phase ended, which is that phase's total,
          // or 0 when there are no group entries.
          int _currentCounter = _counter;
          for (int _indexGUOGroup = 0; _indexGUOGroup < AExport.GUOGroupList.Count; _indexGUOGroup++)
          {
            for (int _indexDevice = 0; _indexDevice < AExport.DevicesXMLNodeList.Count; _indexDevice++)
            {
              // GUO entries are matched by the device's SDN, the same number SaveTreeToFile
              // stored. A device listed in several GUO groups keeps the last group's values.
              if (AExport.GUOGroupList[_indexGUOGroup].Item1 == AExport.DevicesXMLNodeList[_indexDevice].Item2.BSubDevice.SDN)
              {
                AExport.DevicesXMLNodeList[_indexDevice].Item1.SetAttributeValue("GUOAddr", AExport.GUOGroupList[_indexGUOGroup].Item2);
                AExport.DevicesXMLNodeList[_indexDevice].Item1.SetAttributeValue("CanDisarmInGUO", AExport.GUOGroupList[_indexGUOGroup].Item3);
              }

              _counter = _currentCounter + _indexGUOGroup * AExport.DevicesXMLNodeList.Count + _indexDevice + 1;
              ACallback.SetProgress(_counter, _maxCount);
            }
          }

          // Progress is set to the total at the end, which also covers the case where there were
          // no pairs to step through.
          ACallback.SetProgress(_maxCount, _maxCount);
          return true;
        }
        catch (Exception _ex)
        {
          BastionCommonConst.TLogCommonFunc.ErrorMes("Ошибка в GetGroupsForSaveToFile: " + _ex.Message);
        }
        return false;
      }, ACancel);
    }

  }
}
