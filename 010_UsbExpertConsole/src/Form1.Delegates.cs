/*
 * Declares the form's private delegate signatures: adding a string item, moving a numbered fader
 * to an integer value, and a parameterless update.
 */
using System.Windows.Forms;
using Weltezo.General.ExceptionHandling;

namespace UsbExpertConsole
{
    public partial class Form1 : Form
    {
        private delegate void KeyListAddDelegate(string NewItem);
        private delegate void MoveFaderDelegate(int Fader, int Value);
        private delegate void UpdateDelegate();
    }
}
