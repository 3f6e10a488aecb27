/*
 * Holds the state shared between callers and the input queue's worker: the device and four bound
 * pipes, the pending SendRaw handle and reply buffer, the partial packet kept between reads, and
 * the lock and two events that order writes against ClosePipes.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Weltezo.WinUSB.Framework;
using Weltezo.General.Utilities;

namespace Weltezo.UsbExpert.Panels
{
    partial class PanelBase
    {
        //shared states and pointers...       

        private byte[] rawBuffer;
        /// <summary>
        /// Non-null only while SendRaw waits; ProcessRead checks it to send input to rawBuffer
        /// instead of parsing.
        /// </summary>
        private ManualResetEvent waitHandle;

        private InvokeQueue inputQueue;

        private UsbDevice device;

        private IUsbPipe inPipe;

        private IUsbPipe outPipe;

        private IUsbPipe inPipeBulk;

        private IUsbPipe outPipeBulk;

        //pipe read buffers and protocol response handlers  

        private MemoryStream packetBufferStream = null;

        protected ManualResetEvent _TransferCompleted;

        protected ManualResetEvent _signalClosingPipes;

        private BackgroundWorkCallback readCallback;

        private Dictionary<PanelDefs.PanelCommands, IMessageFilter> filterDictionary;

        protected object pipeLock;
    }
}
