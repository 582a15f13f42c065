using System;

namespace PPHttpWebSignMgr.Class
{
    /// <summary>
    /// Parameters of one driver request, read as JSON from the request memory-mapped file.
    /// </summary>
    public class PPHttpWebSignMgr_RequestParameters
    {
        public int nCmdID;
        public string strParameter1;
        public int nSignCanvasRectLeft;
        public int nSignCanvasRectTop;
        public int nSignCanvasRectWidth;
        public int nSignCanvasRectHeight;
        public int nSignCanvasPenWidthLevel;
        public int nSignCanvasPenStyle;
        public UInt32 nSignCanvasPenColor;
        public int nCropImageHorizontalMargin;
        public int nCropImageVerticalMargin;
    }
}
