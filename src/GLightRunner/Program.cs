namespace GLightRunner
{
    using System.Windows.Forms;

    public static class Program
    {
        /// <summary>
        /// The helper's window is never shown, so the message loop runs without a form and the
        /// helper runs until its process is ended.
        /// </summary>
        public static void Main()
        {
            frmRunner runner = new frmRunner();
            Application.Run();
        }
    }
}
