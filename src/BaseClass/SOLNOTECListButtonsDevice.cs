/*
 * The host's description of a button-list device: its name and the cover its buttons are drawn on.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>Button list device.</summary>
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = String.Empty;
        public string coverType { get; set; } = String.Empty;
    }
}
