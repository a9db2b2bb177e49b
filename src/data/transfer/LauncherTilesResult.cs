/*
 * Wraps the tiles response: a required version and tile list, plus third-party software that
 * defaults to an empty list when absent.
 */
using System;
using System.Collections.Generic;

namespace Launcher.data.transfer
{
    using System;
    using System.Collections.Generic;
    
    class LauncherTilesResult
    {
        public required string Version { get; set; }
        public required List<LauncherTile> Tiles { get; set; }
        public List<ThirdPartySoftware> ThirdPartySoftware { get; set; } = new List<ThirdPartySoftware>();
    }
}
