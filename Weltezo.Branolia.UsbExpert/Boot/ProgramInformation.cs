using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert.Boot
{
    /// <summary>
    /// A software file to program into a panel in boot mode.
    /// </summary>
    [DataContract]
    public class ProgramInformation : UsbPanelItem
    {
        public ProgramInformation()
        {
        }

        public ProgramInformation(int panelId, string fileName)
            : base(panelId)
        {
            FileName = fileName;
        }

        [DataMember]
        public string FileName { get; set; }
    }

    /// <summary>
    /// Progress of programming a panel; on completion Progress 0 means success.
    /// </summary>
    [DataContract]
    public class ProgramSoftwareProgress : UsbPanelItem
    {
        public ProgramSoftwareProgress()
        {
        }

        public ProgramSoftwareProgress(int panelId, int progress)
            : base(panelId)
        {
            Progress = progress;
        }

        public ProgramSoftwareProgress(int panelId, int progress, string message)
            : this(panelId, progress)
        {
            Message = message;
        }

        [DataMember]
        public int Progress { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
