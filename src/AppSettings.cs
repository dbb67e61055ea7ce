/*
 * Holds the saved layout as a list of panel settings.
 */
using System.Collections.Generic;

namespace MosaicOverlayTool
{
    public class AppSettings
    {
        public List<WindowSettings> Windows { get; set; } = new();
    }
}
