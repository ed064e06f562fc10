namespace GLight
{
    using System.Windows.Forms;

    public static class Program
    {
        /// <summary>
        /// On an unsupported device the constructor has already closed, so disposed, the form.
        /// </summary>
        public static void Main()
        {
            frmMain form = new frmMain();
            if (!form.IsDisposed)
                Application.Run(form);
        }
    }
}
