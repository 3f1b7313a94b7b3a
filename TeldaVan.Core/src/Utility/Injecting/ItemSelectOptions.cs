using System;

namespace TeldaVan.Core.Utility.Injecting
{
    /// <summary>
    /// What an item chooser offers (variables, connections) and which part of the user's choice it
    /// returns.
    /// </summary>
    public class ItemSelectOptions
    {
        /// <summary>
        /// The user's choice in the chooser.
        /// </summary>
        public class Selection
        {
            public string ChosenVariable;
        }

        public bool ShowVariables;
        public bool ShowConnections;
        public Func<Selection, string> ResultSelector;
    }
}
