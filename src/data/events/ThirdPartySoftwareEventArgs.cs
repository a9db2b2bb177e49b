/*
 * Immutable event payload naming a third-party software item by its id, which the constructor
 * accepts as nullable.
 */
using System;

namespace Launcher.data.events
{
    internal class ThirdPartySoftwareEventArgs : EventArgs
    {
        private readonly string thirdPartySoftwareId;

        public ThirdPartySoftwareEventArgs(string? thirdPartySoftwareId)
        {
            this.thirdPartySoftwareId = thirdPartySoftwareId;
        }

        public string ThirdPartySoftwareId
        {
            get { return thirdPartySoftwareId; }
        }
    }
}
