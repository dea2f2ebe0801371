using System;

namespace ServerDatabase
{
    /// <summary>
    /// Defines how the database should order the results
    /// </summary>
    public class Order 
    {
        /// <summary>
        /// Internal, so only this assembly can create an Order; init-only properties are fixed once
        /// constructed.
        /// </summary>
        internal Order()
        {
            
        }
        /// <summary>
        /// Defined if the Order should be assending or decending
        /// </summary>
        public bool Assending { get; init; }
        /// <summary>
        /// Defines what collum should be used for the ordering process
        /// </summary>
        public string Type { get; init; }
    }
}
