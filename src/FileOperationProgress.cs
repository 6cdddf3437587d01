/*
 * Holds a file operation's progress as bytes done against bytes total.
 */
namespace ValroVan
{
    public struct FileOperationProgress
    {
        public long BytesDone;
        public long BytesTotal;
    }
}
