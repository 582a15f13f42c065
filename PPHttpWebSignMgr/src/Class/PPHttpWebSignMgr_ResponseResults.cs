namespace PPHttpWebSignMgr.Class
{
    /// <summary>
    /// Result of one request, written as JSON to the response memory-mapped file for the driver.
    /// </summary>
    public class PPHttpWebSignMgr_ResponseResults
    {
        public int nCmdID;
        public string strResult1;
    }
}
