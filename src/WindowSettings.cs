namespace MosaicOverlayTool
{
    /// <summary>
    /// One panel of the saved layout. BlockSize and PatternType default to MosaicWindow's own:
    /// CreateNewMosaic sets no block size, and Pixelate divides by it.
    /// </summary>
    public class WindowSettings
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Opacity { get; set; }
        public string PatternType { get; set; } = "Checkerboard";
        public bool ClickThrough { get; set; }
        public int BlockSize { get; set; } = 8;
        public bool AutoRefresh { get; set; }
    }
}
