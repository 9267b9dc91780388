/*
 * Declares the library's exception types, each with the usual Exception constructors, including
 * the protected one used when deserializing. FieldbusDuplicateNameException also carries a
 * read-only list of the nodes that share a name. Library code sets that list after construction,
 * and it is added to the serialized data.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Exception for an invalid node; it adds no members to Exception.
    /// </summary>
    [Serializable]
    public class FieldbusInvalidNodeException : Exception
    {
        public FieldbusInvalidNodeException()
            : base()
        {
        }

        public FieldbusInvalidNodeException(string message)
            : base(message)
        {
        }

        protected FieldbusInvalidNodeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public FieldbusInvalidNodeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    [Serializable]
    public class FieldbusDuplicateNameException : Exception
    {
        /// <summary>
        /// Stays null until SetDuplicatesList is called, so Duplicates can return null.
        /// </summary>
        private ReadOnlyCollection<Node> duplicates;
        /// <summary>
        /// A per-instance lock that guards the assignment in SetDuplicatesList.
        /// </summary>
        private object SyncRoot = new Object();

        public FieldbusDuplicateNameException()
            : base()
        {
        }

        public FieldbusDuplicateNameException(string message)
            : base(message)
        {
        }

        protected FieldbusDuplicateNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public FieldbusDuplicateNameException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        internal void SetDuplicatesList(Collection<Node> duplicatesList)
        {
            lock (SyncRoot)
            {
                // ReadOnlyCollection wraps the given collection rather than copying it, so later
                // changes to duplicatesList show through Duplicates.
                duplicates = new ReadOnlyCollection<Node>(duplicatesList);
            }
        }

        public ReadOnlyCollection<Node> Duplicates
        {
            get { return duplicates; }
        }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Stores the duplicates under the key "Duplicate Names" before the base data is
            // written. The value is null when SetDuplicatesList was never called.
            info.AddValue("Duplicate Names", Duplicates, typeof(ReadOnlyCollection<Node>));
            base.GetObjectData(info, context);
        }
    }
    /// <summary>
    /// A plain Exception subclass that offers the four standard constructors.
    /// </summary>
    [Serializable]
    public class UnknownManufacturerException : Exception
    {
        public UnknownManufacturerException()
            : base()
        {
        }

        public UnknownManufacturerException(string message)
            : base(message)
        {
        }

        protected UnknownManufacturerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public UnknownManufacturerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    /// <summary>
    /// A plain Exception subclass with the standard constructors, taking a message, an inner
    /// exception or serialization data.
    /// </summary>
    [Serializable]
    public class ProtocolException : Exception
    {
        public ProtocolException(string message)
            : base(message)
        {
        }

        public ProtocolException()
            : base()
        {
        }

        public ProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ProtocolException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    /// <summary>
    /// Fieldbus throws this when the SM services fail to open because of a socket error.
    /// FMSServices.CreateSession catches and logs it.
    /// </summary>
    [Serializable]
    public class FieldbusException : Exception
    {
        public FieldbusException(string message)
            : base(message)
        {
        }

        public FieldbusException()
            : base()
        {
        }

        public FieldbusException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected FieldbusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
