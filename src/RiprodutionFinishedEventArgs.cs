namespace FilesObfuscator
{
    public class RiprodutionFinishedEventArgs : EventArgs
    {
        public frmMain.TeminationFunc TeminationFunc;
        public frmMain.RefreshFunc RefreshFunc;
        public string FileName = "";
        public string FileObfuscatedName = "";
        public bool DirectRun = true;

        public RiprodutionFinishedEventArgs()
        {
        }
    }
}
