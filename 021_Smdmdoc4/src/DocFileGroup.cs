namespace Smdmdoc4
{
    /// <summary>
    /// The pair that Doc's GetFiles, UploadFiles and GetFiles2 build from the stored rows: the
    /// doc_id values and the file names of one group, in the same order.
    /// </summary>
    internal sealed class DocFileGroup<TIds, TFileNames>
    {
        public DocFileGroup(TIds ids, TFileNames fileNames)
        {
            Ids = ids;
            FileNames = fileNames;
        }

        public TIds Ids { get; }

        public TFileNames FileNames { get; }
    }
}
