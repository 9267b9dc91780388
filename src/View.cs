namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// A view of a block: the variable list of the parameters read together for one purpose.
    /// </summary>
    public class View : ParameterVariableList
    {
        internal View(Block block, int index, string name)
            : this(block, index, name, ((Vfd)block.Parent).ReadObject(index, false))
        {
        }

        private View(Block block, int index, string name, byte[] description)
            : base(block, name, index, description[1], Utilities.VariableListIndexes(description))
        {
        }

        /// <summary>
        /// The parameters of this view.
        /// </summary>
        public Node[] ParameterList
        {
            get
            {
                Node[] list = new Node[Children.Count];
                Children.CopyTo(list, 0);
                return list;
            }
        }
    }
}
