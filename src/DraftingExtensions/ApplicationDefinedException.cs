using System;

namespace DraftingExtensions
{
    /// <summary>
    /// An error that the application itself raises, with a message for the user.
    /// </summary>
    public class ApplicationDefinedException : Exception
    {
        public ApplicationDefinedException(string message) : base(message)
        {
        }
    }
}
