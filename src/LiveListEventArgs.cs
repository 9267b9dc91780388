/*
 * Carries one live-list change to event handlers: the affected device and the kind of change. Both
 * are set once, through the internal constructor, by library code.
 */
using System;

namespace Velledex.FoundationFieldbus
{
    public class LiveListEventArgs : EventArgs
    {
        IPhysicalDevice m_device;
        ChangeType m_change;

        internal LiveListEventArgs(IPhysicalDevice device, ChangeType change)
        {
            m_device = device;
            m_change = change;
        }

        public IPhysicalDevice ChangedDevice
        {
            get { return m_device; }
        }

        public ChangeType Change
        {
            get { return m_change; }
        }
    }
}
