/*
 * Base for every element of a tree of fieldbus objects, holding a name, a parent link and an
 * optional list of children that is exposed read-only and changed only through the internal add
 * and remove methods. Searches walk the tree downward. A device or block search from a Fieldbus,
 * Host or Segment descends a fixed number of child levels and collects matches, while a dotted
 * path is resolved one child name at a time. Reads and writes by object index climb parent links
 * to the nearest Vfd ancestor, open it, do the transfer and close it again when its IsMib flag is
 * set, logging the time each call took. Operations that change the child list or the name take the
 * node's own lock, so such calls on one node run one at a time while different nodes lock
 * independently.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Subclasses such as Device, Block, Vfd, Segment, Host and Fieldbus are told apart by runtime
    /// type checks inside these methods, which choose how Name, searches and index reads and writes
    /// behave for each.
    /// </summary>
    public abstract class Node
    {
        /// <summary>
        /// Raw stored name. It may carry trailing spaces, because the Block setter pads it to 32
        /// characters; the Name getter trims them away.
        /// </summary>
        private string m_name;
        private Node m_parent;
        /// <summary>
        /// Mutable backing list. It is null when the node was built with hasChild false, in which
        /// case AddChild throws and Children returns null.
        /// </summary>
        private Collection<Node> m_childrenList;
        /// <summary>
        /// Read-only wrapper over m_childrenList. It is a live view that shows later adds and
        /// removes, not a copy.
        /// </summary>
        private ReadOnlyCollection<Node> m_children;

		/// <summary>
		/// Per-instance lock. Monitor locks are re-entrant, so GetChild can call GetChildren and
		/// ContainChild can call GetChild while already holding it. Each child node has its own
		/// separate lock.
		/// </summary>
		private object SyncRoot = new object();

        /// <summary>
        /// No parent and a child list is created, as for a root node.
        /// </summary>
        protected Node(string name) : this(name, null)
        {
        }

        /// <summary>
        /// A child list is always created through this constructor.
        /// </summary>
        protected Node(string name, Node parent) : this(name, parent, true)
        {
        }

        /// <summary>
        /// The parent link is set only here and never changed afterwards, so RemoveChild and
        /// RemoveAllChildren leave a removed node's Parent in place.
        /// </summary>
        protected Node(string name, Node parent, bool hasChild)
        {
            m_name = name;
            m_parent = parent;
            if (hasChild)
            {
                m_childrenList = new Collection<Node>();
                m_children = new ReadOnlyCollection<Node>(m_childrenList);
            }
        }

        public virtual string Name
        {
            get
            {
                // An empty stored name is reported as a placeholder for Device and Block. For
                // example, a Block with DirectoryIndex 3 reports "--- NO TAG ---(3)". Other node
                // types fall through and return the empty string.
                if (m_name.Length == 0)
                {
                    if (this is Device)
                    {
                        return "--- NO TAG ---";
                    }
                    if (this is Block)
                    {
                        Block _this = this as Block;
                        return ("--- NO TAG ---(" + _this.DirectoryIndex + ")");
                    }
                }
                // TrimEnd with an empty character array removes trailing white space, which undoes
                // the 32-character padding stored by the Block setter.
                return m_name.TrimEnd(new char[0]);
            }
            // Renaming is allowed only for Device and Block. A null value throws
            // ArgumentNullException before the lock is taken, and any other node type gets
            // NotSupportedException.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Name");
                }

			    Device dev = this as Device;
                Block block = this as Block;
					
				lock (SyncRoot)
				{
					if ((dev == null) && (block == null))
					{
						throw new NotSupportedException(string.Format("Can not set this node {0} name.", Name));
					}                
	                // Compares against the trimmed Name, so setting the current name again returns
	                // early and writes nothing to the device.
	                if (Name.Equals(value))
                    {
                        return;
                    }
                    if (dev != null)
                    {
                        // Devices handle their own tag change through SetPdTag, so none of the
                        // Block checks below apply to them.
                        dev.SetPdTag(value);
                    }
                    else if (block != null)
                    {
                        if (!Utilities.IsValidTagName(value))
                        {
                            throw new ArgumentException(string.Format("Invalid character(s) in the new name {0}.", value));
                        }
                        // Renaming a block needs an enclosing Segment whose
                        // CanSetNetworkParameters returns true. GetAncestor matches only the exact
                        // runtime type Segment.
                        Segment segment = (Segment) GetAncestor(typeof(Segment));
                        if (segment == null)
                        {
                            throw new FieldbusException(string.Format("Failed to find this node {0} ancestor segment.", Name));
                        }
                        if (!segment.CanSetNetworkParameters())
                        {
                            throw new NotSupportedException(string.Format("Block {0} is not belong to a local host, or ancestor Segment is not a LAS.", Name));
                        }                     
                        // Looks for a sibling that already has the new name. If one exists, it
                        // becomes the only entry in the duplicate exception's list and nothing is
                        // written.
                        Block item = (Block)Parent.GetChild(value);
                        if (item != null)
                        {
                            Collection<Node> list = new Collection<Node>();
                            list.Add(item);
                            FieldbusDuplicateNameException ex = new FieldbusDuplicateNameException(string.Format("{0} is already in use in a Block.", value));
                            ex.SetDuplicatesList(list);
                            throw ex;
                        }
                        // Pads with spaces to 32 characters before encoding, so the 5-character
                        // ASCII tag "TT100" becomes 32 bytes. The bytes are written with Write(0,
                        // 1, ...) before m_name is updated, so a write that throws leaves the old
                        // name in place.
                        value = value.PadRight(0x20);
                        byte[] array = Encoding.UTF8.GetBytes(value);
                        block.Write(0, 1, array);
                        m_name = value;
                    }
				}             
            }
        }

        /// <summary>
        /// Null for the root node. GetAncestor and GetPath follow this link upward.
        /// </summary>
        public Node Parent
        {
            get
            {
                return m_parent;
            }
        }

        /// <summary>
        /// Returns null, not an empty collection, for nodes created without a child list.
        /// </summary>
        public virtual ReadOnlyCollection<Node> Children
        {
            get
            {
                return m_children;
            }
        }

        /// <summary>
        /// Lets subclasses change the list directly, which bypasses the duplicate-name check in
        /// AddChild and the lock.
        /// </summary>
        protected Collection<Node> ChildrenList
        {
            get
            {
                return m_childrenList;
            }
        }

        /// <summary>
        /// Internal rename that skips every check and the device write done by the Name setter.
        /// Trailing white space is removed before storing.
        /// </summary>
        protected void SetName(string name)
        {
			lock (SyncRoot)
			{
				m_name = name.TrimEnd(new char[0]);            
			}
        }

        /// <summary>
        /// A child whose Name equals an existing child's Name is silently not added. The check and
        /// the add share one lock, so two concurrent adds of the same name to this node cannot both
        /// succeed. The child's Parent is not set here; it comes from the child's constructor.
        /// </summary>
        internal virtual void AddChild(Node childNode)
        {
            if (childNode == null)
            {
                throw new ArgumentNullException("childNode", "In adding a node child.");
            }
            if (m_childrenList != null)
            {
				lock (SyncRoot)
				{
                    if (!ContainChild(childNode.Name))
                    {
                        m_childrenList.Add(childNode);
                    }
				}
            }
            else
            {
                throw new NotSupportedException(string.Format("{0} node cannot contain child.", Name));
            }
        }

        /// <summary>
        /// Removes and returns the first child whose Name matches. It returns null when none
        /// matches, including when this node has no child list.
        /// </summary>
        internal Node RemoveChild(string name)
        {
            lock (SyncRoot)
            {
                Node child = GetChild(name);
                if (child != null)
                {
                    m_childrenList.Remove(child);
                }
                return child;
            }
        }

        /// <summary>
        /// Removes by reference. A node that is not in the list, or an empty or missing list,
        /// leaves everything unchanged and raises no error.
        /// </summary>
        internal void RemoveChild(Node child)
        {
            lock (SyncRoot)
            {
                if ((m_childrenList != null) && (m_childrenList.Count > 0))
                {
                    string name = child.Name;
                    m_childrenList.Remove(child);
                }  
            }
        }

        /// <summary>
        /// Returns a snapshot array copied under the lock, so callers can loop over it even if the
        /// list changes later. It returns null rather than an empty array when there are no
        /// children, which is why every caller checks for null.
        /// </summary>
        internal Node[] GetChildren()
        {
            Node[] array = null;
			lock (SyncRoot)
            {
                if ((m_childrenList != null) && (m_childrenList.Count > 0))
                {
                    array = new Node[m_childrenList.Count];
                    m_childrenList.CopyTo(array, 0);
                }
            }
            return array;
        }

        /// <summary>
        /// Clears the whole subtree depth first. Each child empties its own descendants under its
        /// own lock before this node's list is cleared.
        /// </summary>
        internal virtual void RemoveAllChildren()
        {
            lock (SyncRoot)
            {
                if (m_childrenList != null)
                {
                    Node[] children = GetChildren();
                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            children[i].RemoveAllChildren();
                        }
                        m_childrenList.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Matching goes through GetChild, so it uses the same Name comparison as every other
        /// lookup.
        /// </summary>
        protected bool ContainChild(string name)
        {
            lock (SyncRoot)
			{
                if (GetChild(name) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search over a snapshot that compares each child's Name with string.Equals, which
        /// is ordinal and case-sensitive. A child with an empty stored name is matched by its
        /// placeholder text, and trailing spaces on stored names are ignored. The first match wins.
        /// </summary>
        public Node GetChild(string name)
        {
			lock (SyncRoot)
			{
                Node[] children = GetChildren();
                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        if (children[i].Name.Equals(name))
                        {
                            return children[i];
                        }
                    }
                }
			}
            return null;
        }

        /// <summary>
        /// A Vfd reads from itself. A Block or any Parameter type climbs to its nearest Vfd
        /// ancestor and throws if there is none. Any other node type, or a Vfd whose Open returns
        /// false, reads nothing and returns null.
        /// </summary>
        public byte[] ReadFromIndex(int index)
        {
            byte[] buffer = null;
            long ticks = DateTime.Now.Ticks;
            long elapsedMs;
			lock (SyncRoot)
			{
                Vfd item = this as Vfd;
                if ((item == null) && (((this is Block) || (this is Parameter)) || ((this is ParameterArray) || (this is ParameterRecord) || (this is ParameterVariableList))))
                {
                    item = (Vfd) GetAncestor(typeof(Vfd));
                    if (item == null)
                    {
                        throw new FieldbusInvalidNodeException(string.Format("Cannot find the {0} related Vfd in reading from Index.", Name));
                    }
                }
                if ((item != null) && item.Open())
                {
                    try
                    {
                        buffer = item.Read((uint) index);
                    }
                    finally
                    {
                        if (item.IsMib)
                        {
                            item.Close();
                        }
                    }
                }
			}
            // Elapsed time includes waiting for the lock. A Read that throws skips this log line.
            elapsedMs = (DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
            Logger.LogMsg(LogLevel.Info, "Node Read Index: " + index + " processing time: " + elapsedMs + " ms.");
            return buffer;
        }

        /// <summary>
        /// Uses the same Vfd resolution, Open and Close rules as the single-index read, but also
        /// passes a sub-index to address one element inside the object.
        /// </summary>
        public byte[] ReadFromIndex(int index, int subIndex)
        {
            byte[] buffer = null;
            long ticks = DateTime.Now.Ticks;
            long elapsedMs;
			lock (SyncRoot)
			{
                Vfd item = this as Vfd;
                if ((item == null) && (((this is Block) || (this is Parameter)) || ((this is ParameterArray) || (this is ParameterRecord) || (this is ParameterVariableList))))
                {
                    item = (Vfd) GetAncestor(typeof(Vfd));
                    if (item == null)
                    {
                        throw new FieldbusInvalidNodeException(string.Format("Cannot find the {0} related Vfd in reading from Index.", Name));
                    }
                }
                if ((item != null) && item.Open())
                {
                    try
                    {
                        buffer = item.Read((uint) index, (uint) subIndex);
                    }
                    finally
                    {
                        if (item.IsMib)
                        {
                            item.Close();
                        }
                    }
                }
			}
            elapsedMs = (DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
            Logger.LogMsg(LogLevel.Info, "Node Read Index: " + index + " subIndex: " + subIndex + " processing time: " + elapsedMs + " ms.");
            return buffer;
        }

        /// <summary>
        /// Both checks run before locking or opening the Vfd. A 122-byte (0x7a) array is accepted,
        /// a 123-byte one throws NotSupportedException, and an empty array passes.
        /// </summary>
        public void WriteToIndex(int index, byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentException("Array value cannot be null.");
            }
            if (value.Length > 0x7a)
            {
                string[] args = new string[] { Name, index.ToString(), 0x7a.ToString() };
                throw new NotSupportedException(string.Format("Invalid data size in writing to Index for {0}, index: {1}, array size is larger than {2}.", args));
            }
            long ticks = DateTime.Now.Ticks;
			lock (SyncRoot)
			{
                // Vfd resolution matches ReadFromIndex. For node types outside that set, nothing
                // is written and no error is raised.
                Vfd item = this as Vfd;
                if ((item == null) && (((this is Block) || (this is Parameter)) || ((this is ParameterArray) || (this is ParameterRecord) || (this is ParameterVariableList))))
                {
                    item = (Vfd) GetAncestor(typeof(Vfd));
                    if (item == null)
                    {
                        throw new FieldbusInvalidNodeException(string.Format("Cannot find the {0} related Vfd in writing to Index.", Name));
                    }
                }
                if ((item != null) && item.Open())
                {
                    try
                    {
                        item.Write((uint) index, value);
                    }
                    finally
                    {
                        // As with reads, the close runs only for a Vfd with IsMib set, and it runs
                        // even if Write throws.
                        if (item.IsMib)
                        {
                            item.Close();
                        }
                    }
                }
			}
            // The timing is logged whether or not a write actually took place.
            long elapsedMs = (DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
            Logger.LogMsg(LogLevel.Info, "Node Write Index: " + index + " processing time: " + elapsedMs + " ms.");
        }

        /// <summary>
        /// Same size limit, Vfd resolution and close rule as the index-only write, with the
        /// sub-index passed through to Write.
        /// </summary>
        public void WriteToIndex(int index, int subIndex, byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentException("Array value cannot be null.");
            }
            if (value.Length > 0x7a)
            {
                string[] args = new string[] { Name, index.ToString(), 0x7a.ToString() };
                throw new NotSupportedException(string.Format("Invalid data size in writing to Index for {0}, index: {1}, array size is larger than {2}.", args));
            }
            long ticks = DateTime.Now.Ticks;
			lock (SyncRoot)
			{
                Vfd item = this as Vfd;
                if ((item == null) && (((this is Block) || (this is Parameter)) || ((this is ParameterArray) || (this is ParameterRecord) || (this is ParameterVariableList))))
                {
                    item = (Vfd) GetAncestor(typeof(Vfd));
                    if (item == null)
                    {
                        throw new FieldbusInvalidNodeException(string.Format("Cannot find the {0} related Vfd in writing to Index.", Name));
                    }
                }
                if ((item != null) && item.Open())
                {
                    try
                    {
                        item.Write((uint) index, (uint) subIndex, value);
                    }
                    finally
                    {
                        if (item.IsMib)
                        {
                            item.Close();
                        }
                    }
                }
			}
            long elapsedMs = (DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond;
            Logger.LogMsg(LogLevel.Info, "Node Write Index: " + index + " subIndex: " + subIndex + " processing time: " + elapsedMs + " ms.");
        }

        /// <summary>
        /// Only Fieldbus, Host and Segment may search. The name is trimmed at the end only, so
        /// leading spaces are kept, and a name made only of spaces throws ArgumentException.
        /// </summary>
        public Device FindDevice(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException();
            }
            name = name.TrimEnd(new char[0]);
            if (name.Length == 0)
            {
                throw new ArgumentException("Name cannot be an empty string in finding device.");
            }
            Collection<Node> list = new Collection<Node>();
            Node[] array = null;

			lock (SyncRoot)
			{
                Fieldbus fieldbus = this as Fieldbus;
                Host host = this as Host;
                Segment segment = this as Segment;
                if ((fieldbus == null) && (host == null) && (segment == null))
                {
                    throw new NotSupportedException("Cannot find a device by name from Device level and lower.");
                }
                // From a Segment the device is looked up among direct children, and the first
                // match is returned without a duplicate check.
                if (segment != null)
                {
                    return (Device) GetChild(name);
                }
                // From a Fieldbus each grandchild is asked for a child of that name, so matches
                // are three levels down. From a Host the search goes two levels down.
                if (fieldbus != null)
                {
                    Node[] children = GetChildren();
                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            array = children[i].GetChildren();
                            if (array != null)
                            {
                                for (int j = 0; j < array.Length; j++)
                                {
                                    Node node = array[j].GetChild(name);
                                    if (node != null)
                                    {
                                        list.Add(node);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (host != null)
                {
                    array = GetChildren();
                    if (array != null)
                    {
                        for (int k = 0; k < array.Length; k++)
                        {
                            Device device = (Device)array[k].GetChild(name);
                            if (device != null)
                            {
                                list.Add(device);
                            }
                        }
                    }
                }
                // Matches from all branches are collected first. One match is returned, several
                // raise FieldbusDuplicateNameException carrying every match, and none gives null.
                int count = list.Count;
                if (count == 1)
                {
                    return (Device) list[0];
                }
                if (count > 1)
                {
                    FieldbusDuplicateNameException exception = new FieldbusDuplicateNameException(string.Format("There is more than one Device named {0} below this node in finding device.", name));
                    exception.SetDuplicatesList(list);
                    throw exception;
                }
			}
            return null;
        }

        /// <summary>
        /// Unlike FindDevice, the ID is trimmed at both ends, a null ID throws ArgumentException,
        /// and the first device found is returned without any duplicate check.
        /// </summary>
        public Device FindDeviceById(string id)
        {
            if (id == null)
            {
                throw new ArgumentException("Id string cannot be null in finding device by ID.");
            }
            id = id.Trim();
            if (id.Length == 0)
            {
                throw new ArgumentException("Id string cannot be an empty string in finding device by ID.");
            }
            Node[] array = null;
			lock (SyncRoot)
			{
                Fieldbus fieldbus = this as Fieldbus;
                Host host = this as Host;
                Segment segment = this as Segment;
                if ((fieldbus == null) && (host == null) && (segment == null))
                {
                    throw new NotSupportedException("Cannot find device by ID from Device level and lower.");
                }
                if (segment != null)
                {
                    // Segment.GetDevice does the ID matching itself, so the rule for comparing IDs
                    // lives there.
                    return segment.GetDevice(id);
                }
                if (fieldbus != null)
                {
                    Node[] children = GetChildren();
                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            array = children[i].GetChildren();
                            if (array != null)
                            {
                                for (int j = 0; j < array.Length; j++)
                                {
                                    // Grandchildren are cast to Segment and asked for the device.
                                    // The search stops at the first hit in child order.
                                    Device device = ((Segment)array[j]).GetDevice(id);
                                    if (device != null)
                                    {
                                        return device;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (host != null)
                {
                    array = GetChildren();
                    if (array != null)
                    {
                        for (int k = 0; k < array.Length; k++)
                        {
                            Device device = ((Segment)array[k]).GetDevice(id);
                            if (device != null)
                            {
                                return device;
                            }
                        }
                    }
                }
			}
            return null;
        }

        /// <summary>
        /// Block and Parameter levels throw. A Vfd must be an FBAP Vfd and searches only its own
        /// children, and a Device looks inside its FbapVfd. Segment, Host and Fieldbus treat the
        /// nodes one, two and three levels below them as devices.
        /// </summary>
        public Block FindBlock(string name)
        {
            if (name == null)
            {
                throw new ArgumentException("Name string cannot be null in finding block.");
            }
            name = name.TrimEnd(new char[0]);
            if (name.Length == 0)
            {
                throw new ArgumentException("Name string cannot be an empty string in finding block.");
            }
            Collection<Node> list = new Collection<Node>();
            Node[] array = null;
            Node[] devices = null;
            Node item = null;
			lock (SyncRoot)
			{
                Vfd vfd = this as Vfd;
                Device device = this as Device;
                if (((this is Block) || (this is Parameter)) || ((this is ParameterArray) || (this is ParameterRecord) || (this is ParameterVariableList)))
                {
                    throw new NotSupportedException("Can not find a block on node from Block level and lower.");
                }
                // The Vfd and Device branches return at once, so they never raise the duplicate
                // exception.
                if (vfd != null)
                {
                    if (!vfd.IsFbap)
                    {
                        throw new NotSupportedException("Can not find a block on a Mib Vfd node.");
                    }
                    return (Block) GetChild(name);
                }
                if (device != null)
                {
                    return FindBlock(device, name);
                }
                // Every node three levels down is cast to Device and searched through the static
                // helper, so one block per device at most is collected.
                if (this is Fieldbus)
                {
                    Node[] children = GetChildren();
                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            array = children[i].GetChildren();
                            if (array != null)
                            {
                                for (int j = 0; j < array.Length; j++)
                                {
                                    devices = array[j].GetChildren();
                                    if (devices != null)
                                    {
                                        for (int k = 0; k < devices.Length; k++)
                                        {
                                            item = FindBlock((Device)devices[k], name);
                                            if (item != null)
                                            {
                                                list.Add(item);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (this is Host)
                {
                    array = GetChildren();
                    if (array != null)
                    {
                        for (int m = 0; m < array.Length; m++)
                        {
                            devices = array[m].GetChildren();
                            if (devices != null)
                            {
                                for (int n = 0; n < devices.Length; n++)
                                {
                                    item = FindBlock((Device)devices[n], name);
                                    if (item != null)
                                    {
                                        list.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (this is Segment)
                {
                    devices = GetChildren();
                    if (devices != null)
                    {
                        for (int i = 0; i < devices.Length; i++)
                        {
                            item = FindBlock((Device)devices[i], name);
                            if (item != null)
                            {
                                list.Add(item);
                            }
                        }
                    }
                }
                // Same counting rule as FindDevice: one match is returned, several throw with the
                // full list, and none returns null.
                int count = list.Count;
                if (count == 1)
                {
                    return (Block) list[0];
                }
                if (count > 1)
                {
                    FieldbusDuplicateNameException exception = new FieldbusDuplicateNameException(string.Format("There is more than one Block named {0} below this node in finding block.", name));
                    exception.SetDuplicatesList(list);
                    throw exception;
                }
			}
            return null;
        }

        /// <summary>
        /// Looks up the block among the children of the device's FbapVfd. A null device or a
        /// missing FbapVfd throws, so one such device stops a search over many devices. A Vfd with
        /// no children gives null.
        /// </summary>
        private static Block FindBlock(Device d, string blockName)
        {
            if (d == null)
            {
                throw new ArgumentException("Device is null in finding block.");
            }
            Vfd fbapVfd = d.FbapVfd;
            if (fbapVfd == null)
            {
                throw new FieldbusException("Failed getting the device FB Vfd in finding block.");
            }
            if (fbapVfd.Children.Count > 0)
            {
                return (Block) fbapVfd.GetChild(blockName);
            }
            return null;
        }

        /// <summary>
        /// Resolves a dot-separated path relative to this node, one child name per segment. For
        /// example, "S1.D1.AI1" returns the AI1 child of D1, which is a child of S1. The walk stops
        /// with null at the first missing segment. Only trailing white space is trimmed, and each
        /// segment is compared as-is with the children's Name.
        /// </summary>
        public Node FindPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentException("Path string cannot be null in finding path.");
            }
            path = path.TrimEnd(new char[0]);
            if (path.Length == 0)
            {
                throw new ArgumentException("Path string cannot be an empty string in finding path.");
            }
            Node child = this;
			// Only this node's lock is held. Each child's GetChild takes its own lock as the walk
			// goes down.
			lock (SyncRoot)
			{
                string[] strArray = path.Split(new char[] { '.' });
                foreach (string str in strArray)
                {
                    child = child.GetChild(str);
                    if (child == null)
                    {
                        break;
                    }
                }
			}
            return child;
        }

        /// <summary>
        /// Climbs parent links recursively and returns the first ancestor whose runtime type is
        /// exactly ancestorType. A subclass of the requested type does not match, reaching the root
        /// returns null, and the node itself is never considered.
        /// </summary>
        public Node GetAncestor(Type ancestorType)
        {
            if (Parent == null)
            {
                return null;
            }
                if (Parent.GetType() == ancestorType)
                {
                    return Parent;
                }
                return Parent.GetAncestor(ancestorType);
        }

        /// <summary>
        /// Builds a dotted path from the node just below the Fieldbus down to this node. If A is
        /// under the Fieldbus, B under A and C under B, then C gives "A.B.C", the same form
        /// FindPath accepts when called on the Fieldbus.
        /// </summary>
        public string GetPath()
        {
                if (this is Fieldbus)
                {
                    throw new NotSupportedException("Fieldbus does not have a path.");
                }
                if (Parent is Fieldbus)
                {
                    return Name;
                }
                return (Parent.GetPath() + "." + Name);
        }

        /// <summary>
        /// The path starts with the ancestor's own name. With the chain A, B, C, calling GetPath(A)
        /// on C gives "A.B.C" and GetPath(B) gives "B.C". A Fieldbus ancestor is refused, matching
        /// GetPath(), which never includes a Fieldbus name.
        /// </summary>
        public string GetPath(Node ancestor)
        {
            if (ancestor == null)
            {
                throw new ArgumentNullException("ancestor", "In getting path.");
            }
            if (ancestor is Fieldbus)
            {
                throw new NotSupportedException("Fieldbus does not have a path.");
            }
            return GetPath(ancestor, true);
        }

        private string GetPath(Node ancestor, bool firstPass)
        {
                // Recursion stops when the parent is the ancestor, compared by reference through
                // the Equals override.
                if (Parent.Equals(ancestor))
                {
                        return (Parent.Name + "." + Name);
                }
                return (Parent.GetPath(ancestor, false) + "." + Name);
        }

        /// <summary>
        /// Reference equality: two distinct nodes with the same name are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                Node node = obj as Node;
                if (node != null)
                {
                    return (this == obj);
                }
            }
            return false;
        }

        /// <summary>
        /// The hash comes from the current Name, including the placeholder text for untagged
        /// devices and blocks.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
