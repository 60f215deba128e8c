namespace PrintServerSharedModels
{
    public class PrintJob
    {
        public int Id { get; set; }
        public string ConsignmentNo { get; set; }
    }

    /// <summary>
    /// One part of a print job: a raw printer document (e.g. ZPL) or a label image.
    /// </summary>
    public class PrintItem
    {
        public enum LabelTypeEnum
        {
            PNG6x4 = 4
        }

        public bool IsRawDocument { get; set; }
        public string RawDocument { get; set; }
        public byte[] BinaryDocument { get; set; }
        public LabelTypeEnum LabelType { get; set; }
        public string PrinterPath { get; set; }
    }
}
