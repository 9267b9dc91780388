using System;
using System.Collections.Generic;
using Velledex.FoundationFieldbus;
using System.IO;

namespace Velledex.FoundationFieldbus
{
    public class ParameterArray : Node, IFdaParameter
    {                
        private sbyte size;
        private int index;
        private ParameterType type;
        private byte numOfElements;
        object SyncRoot = new object();

        internal ParameterArray(Node n, string name, int index, ParameterType type, sbyte length, byte numOfElements)
            : base(name,n)
        {            
            this.index = index;
            this.type = type;
            size = length;
            this.numOfElements = numOfElements;
            CreateChildren();            
        }

        #region IFdaParameter Members

        int IFdaParameter.Index
        {
            get { return index; }
        }

        #endregion
        
        public int Index
        {
            get { return index; }
        }

        internal override void AddChild(Node childNode)
        {
            // The lock is re-entrant, so calling this from CreateChildren while already holding it
            // does not block.
            lock (SyncRoot)
                ChildrenList.Add(childNode);            
        }

        private void CreateChildren()
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < numOfElements; i++)
                {
                        string name = Enum.GetName(typeof(ParameterType), (int)type);
                        // Subindexes are 1-based: element 0 gets subindex 1. Every element gets
                        // the same name, taken from its type.
                        AddChild(new Parameter(this, name, index, i + 1, size, type));
                }
            }
        }
                
        public object[] ReadValues()
        {
            lock (SyncRoot)
            {
                byte[] rawValues = ReadRawValues();
                
                // A null raw read makes this method return null rather than an array.
                if (rawValues != null)
                {
                    MemoryStream ms = null;
                    BinaryReader br = null;

                    try
                    {
                        ms = new MemoryStream(rawValues);
                        br = new BinaryReader(ms);

                        br.BaseStream.Position = 0;
                        int count = this.Children.Count;
                        
                        Parameter[] p = new Parameter[count];
                        this.Children.CopyTo(p,0);
                        
                        object[] values = new object[count];

                        for (int i = 0; i < p.Length; i++)
                        {
                            // Each child reads its own element from the shared reader, so values
                            // come out in child order and each read starts where the previous
                            // element ended.
                            values[i] = p[i].ReadValue(br);
                        }
                        return values;
                    }
                    finally
                    {
                        if (br != null) br.Close();
                        if (ms != null) ms.Close();
                    }
                }
            }

            return null;
        }

        public void WriteValues(Object[] values)
        {
            if (values.Length != numOfElements)
            {
                throw new FieldbusException(string.Format("Values lenght {0} does not match with number of elements {1} in writing ParameterArray values.", values.Length, numOfElements));
            }

            lock (SyncRoot)
            {
                // The array is sized from numOfElements, so the number of children must equal it
                // for CopyTo to fit.
                Parameter[] p = new Parameter[numOfElements];
                this.Children.CopyTo(p,0);
                                
                for (int i = 0; i < p.Length; i++)
                {
                    // Elements are written one at a time, in child order.
                    p[i].WriteValue(values[i]);
                }
            }
        }

        public byte[] ReadRawValues()
        {
            lock (SyncRoot)
                return ReadFromIndex(index);
        }

        public void WriteRawValues(byte[] values)
        {
            lock (SyncRoot)
                WriteToIndex(index, values);
        }

        public int Size
        {
            // Total bytes of all elements; e.g. size 4 with 8 elements gives 32.
            get { return size * numOfElements ; }
        }

        #region IFdaParameter Members

        int IFdaParameter.Size
        {
            get { return size * numOfElements; }
        }

        #endregion
    }
}
