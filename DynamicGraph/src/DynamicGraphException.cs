using System;

namespace DynamicGraph
{
    /// <summary>
    /// Exception raised by the graphing library
    /// </summary>
    internal class DynamicGraphException : Exception
    {
        /// <summary>
        /// Internal, so code outside this assembly can catch it only as Exception.
        /// </summary>
        public DynamicGraphException(string message)
            : base(message)
        {
        }
    }
}
