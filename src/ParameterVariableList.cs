namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Class that represents a parameter variable list on an FF device. Can be also a parent of a parameter 
    /// variable list.
    /// </summary>
    public class ParameterVariableList : Node, IFdaParameter
    {
        #region Private Members

        private int index;
        private int size;
        private int numOfParams;
        private ushort[] indexes;
        private Parameter[] parameters;
        private object SyncRoot = new object();
        #endregion

        #region Internal Methods

        /// <summary>
        /// The caller's indexes are copied, so later changes to that array do not affect this list.
        /// The array must not hold more than numOfElements entries, or CopyTo throws. The base
        /// constructor runs first and links this node under n, which lets CreateChildren find the
        /// Vfd ancestor.
        /// </summary>
        internal ParameterVariableList(Node n, string name, int index, byte numOfElements, ushort[] indexes) : base(name, n)
        {
            // Save the data for later reading
            this.index = index;
            this.indexes = new ushort[numOfElements];
            indexes.CopyTo(this.indexes, 0);

            // Start going over all the sub indexes of this index and
            // create devices accordingly.  if this node is a child node then
            // call addchild(n).  
            CreateChildren();
        }

        #endregion

        #region implementing IFdaParameter
        int IFdaParameter.Index
        {
            get
            {
                return index;
            }
        }
        #endregion

        #region documentation
        /// <summary>
        /// Gets the DD index of this parameter variable list.
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }
        }
        #endregion

        internal override void AddChild(Node childNode)
        {
            lock (SyncRoot)
            {
                ChildrenList.Add(childNode);
            }
        }

        private void CreateChildren()
        {
            // Get the vfd
            lock (SyncRoot)
            {
                // The Vfd is looked up through the ancestors, so this node must already be
                // attached to a tree that contains one.
                Vfd vfd = (Vfd)GetAncestor(typeof(Vfd));
                if (vfd == null)
                {
                    throw new FieldbusException("Failed getting the vfd in Parameter" +
                        " Variable List creating children.");
                }

                for (int i = 0; i < indexes.Length; i++)
                {
                    // Each child must implement IFdaParameter, or the cast to read its Size
                    // throws.
                    Node n = Utilities.GetIndexParameter(this, vfd, indexes[i]);
                    // AddChild takes SyncRoot again while it is already held here. Monitor locks
                    // are reentrant, so this does not deadlock.
                    AddChild(n);

                    size += ((IFdaParameter)n).Size;

                    // A plain Parameter fills one value slot. Any other node fills one slot per
                    // direct child. For example, one Parameter plus a record with 3 members gives
                    // numOfParams = 4.
                    Parameter parameter = n as Parameter;
                    if (parameter != null)
                    {
                        numOfParams++;
                    }
                    else
                    {
                        numOfParams += n.Children.Count;
                    }
                }
            }
        }
        #region documentation
        /// <summary>
        /// Gets all the parameters in this parameter variable list.  This method will resolve the children 
        /// of this device - all the parameters in all the sub variable lists that the children might have.
        /// </summary>
        /// <returns>A list of all the parameters that make up this variable list, in the order they appear 
        /// in the list.</returns>
        public Parameter[] GetParameters()
        {
            lock (SyncRoot)
            {
                // The result is built once and cached, so children added after the first call are
                // not included.
                if (parameters == null)
                {
                    int j = 0;
                    // When numOfParams is 0, parameters stays null and null is returned.
                    if (numOfParams > 0)
                    {
                        Node[] nodes = new Node[Children.Count];
                        Children.CopyTo(nodes, 0);
                        this.parameters = new Parameter[numOfParams];
                        // Slots are filled in child order, using the same counting rule as
                        // CreateChildren, so position j lines up with ReadValues.
                        for (int i = 0; i < nodes.Length; i++)
                        {
                            Parameter parameter = nodes[i] as Parameter;
                            ParameterArray pa = nodes[i] as ParameterArray;
                            ParameterRecord pr = nodes[i] as ParameterRecord;
                            if (parameter != null)
                            {
                                this.parameters[j++] = parameter;
                            }
                            else if (pa != null)
                            {
                                pa.Children.CopyTo(this.parameters, j);
                                j += pa.Children.Count;
                            }
                            else if (pr != null)
                            {
                                pr.Children.CopyTo(this.parameters, j);
                                j += pr.Children.Count;
                            }
                        }
                    }
                }

                return parameters;
            }
        }
        #endregion
        #region documentation
        /// <summary>
        /// Reads all the parameters in this parameter variable list.
        /// </summary>
        /// <returns>Array of the values of the parameters, process values.</returns>
        public object[] ReadValues()
        {
            // Allocate memory for the values that will be read
            object[] values = new object[this.numOfParams];
            lock (SyncRoot)
            {
                int currentValue = 0;
                Node[] nodes = new Node[Children.Count];
                object[] newCurrentValues = null;

                Children.CopyTo(nodes, 0);

                // Nodes that are not a Parameter, ParameterArray or ParameterRecord get no slot
                // and are skipped.
                for (int i = 0; i < nodes.Length; i++)
                {
                    Parameter parameter = nodes[i] as Parameter;
                    ParameterArray pa = nodes[i] as ParameterArray;
                    ParameterRecord pr = nodes[i] as ParameterRecord;

                    if (parameter != null)
                    {
                        values[currentValue++] = parameter.ReadValue();
                    }
                    else if (pa != null)
                    {
                        newCurrentValues = pa.ReadValues();
                        newCurrentValues.CopyTo(values, currentValue);
                        // The position advances by the child count, not by the length of the
                        // returned array, to stay in step with numOfParams.
                        currentValue += pa.Children.Count;

                    }
                    else if (pr != null)
                    {
                        newCurrentValues = pr.ReadValues();
                        newCurrentValues.CopyTo(values, currentValue);
                        currentValue += pr.Children.Count;
                    }

                }
            }
            return values;
        }
        #endregion

        #region documentation
        /// <summary>
        /// Reads the raw values from this parameter variable list.
        /// </summary>
        /// <returns> Byte array of the raw values.</returns>
        public byte[] ReadRawValues()
        {
            lock (SyncRoot)
            {
                // The whole list is read in one access through its own DD index, not parameter by
                // parameter.
                return ReadFromIndex(index);
            }

        }
        #endregion

        #region documentation
        /// <summary>
        /// Writes raw values to this parameter variable list.
        /// </summary>
        /// <param name="values">The values to write.</param>
        public void WriteRawValues(byte[] values)
        {
            lock (SyncRoot)
            {
                WriteToIndex(index, values);
            }

        }
        #endregion

        #region implementing IFdaParameter
        /// <summary>
        /// The explicit interface member and the public Size return the same sum that
        /// CreateChildren computed.
        /// </summary>
        int IFdaParameter.Size
        {
            get
            {
                return size;
            }
        }
        #endregion

        #region documentation
        /// <summary>
        /// Gets the size in octets of the raw values of this parameter variable list.
        /// </summary>
        public int Size
        {
            get
            {
                return size;
            }
        }
        #endregion
    }
}
