namespace Velledex.FoundationFieldbus
{
    // This is Declared for Generating the FF .NET API Documentation with SandCastle
    public class NamespaceDoc
    {
        /// <summary>
        /// Private constructor keeps this documentation-only class from being instantiated
        /// elsewhere.
        /// </summary>
        private NamespaceDoc()
        {

        }
    }
}
