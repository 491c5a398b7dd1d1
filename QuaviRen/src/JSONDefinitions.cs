/*
 * Plain classes with public snake_case fields that describe JSON documents. FullStates holds a
 * tree: lines, each with controllers, each with inputs, outputs and lanterns. SystemChanges,
 * DeviceFaults and SystemNotify carry timestamped events, ControlCommand carries an action with
 * its data, and TCommandReply and ConfigGUIDResult hold replies. The top-level documents share a
 * doc_type string. Every tree item, and every change, fault, notify and command, carries the same
 * pair of id and item_type.
 */
using System;
using System.Collections.Generic;

public class Line
{
    public int id;
    public int item_type;
    /// <summary>
    /// A line owns its controllers by nesting, so a single FullStates object graph carries the
    /// whole system state.
    /// </summary>
    public List<Controller> controllers;
}
public class Input
{
    public int id;
    public int item_type;
    public int addr;
    public int monitoring;
    public int line_status;
}
public class Output
{
    public int id;
    public int item_type;
    public int addr;
    public int relay_status;
}
public class Lantern
{
    public int id;
    public int item_type;
    public int addr;
    public int net_status;
    public int light_status;
    public int input_status;
    public int faults;
}
public class Controller
{
    public int id;
    public int item_type;
    public int addr;
    public int net_status;
    public int faults;
    public List<Input> inputs;
    public List<Output> outputs;
    public List<Lantern> lanterns;
}
public class SystemChanges
{
    public string doc_type;
    public DateTime timestamp;
    public List<Change> changes;
}
public class DeviceFaults
{
    public string doc_type;
    public DateTime timestamp;
    public int id;
    public int item_type;
    public int faults;
}
public class Change
{
    public int id;
    public int item_type;
    public int changed;
    public int data;
}
public class FullStates
{
    public string doc_type;
    /// <summary>
    /// Kept as a string, like guid in ConfigGUIDResult, so the two values can be compared directly.
    /// </summary>
    public string config_guid;
    public List<Line> lines;
}
public class SystemNotify
{
    public string doc_type;
    public DateTime timestamp;
    public int id;
    public int item_type;
    public int notify_code;
}
public class ControlCommand
{
    public string doc_type;
    public int id;
    public int item_type;
    public int action;
    public int data;
}
/// <summary>
/// Reply to a command request: the time the server carried it out.
/// </summary>
public class TCommandReply
{
    public DateTime time;
}
/// <summary>
/// Reply of /components/db/config_guid.
/// </summary>
public class ConfigGUIDResult
{
    public bool success;
    public string guid;
}
