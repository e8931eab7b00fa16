using System;

using System.IO;
using CALVATIA.DICOM3.Net.IO;

namespace CALVATIA.DICOM3.Net
{
    public class UpperLayerService : IDisposable
    {
        protected UpperLayerService()
        {
        }

        public UpperLayerService(Stream stream) : this(stream, false) { }

        /// <summary>
        /// Both directions are checked up front because Read and Write share this one stream.
        /// </summary>
        public UpperLayerService(Stream stream, bool leaveOpen)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (!stream.CanRead) throw new ArgumentException("stream.CanRead");
            if (!stream.CanWrite) throw new ArgumentException("stream.CanWrite");
            this.Stream = stream;
            this.LeaveOpen = leaveOpen;
        }

        protected Stream Stream { get; }

        public virtual void Close()
        {
            // Close and Dispose both run Dispose(true), and only the first call has any effect.
            Dispose(true);
        }

        public virtual Stream BaseStream
        {
            get
            {
                // Flushes first so that data written through this service reaches the stream
                // before a caller uses the stream directly.
                this.Flush();
                return this.Stream;
            }
        }

        public virtual void Flush()
        {
            this.Stream.Flush();
        }

        // clears all buffers for this stream and causes any buffered data to be written to the underlying stream


        public void Write(PDU pdu)
        {
            if (pdu == null) throw new ArgumentNullException("pdu");

            // leaveOpen true keeps the shared stream open when this short-lived writer is
            // disposed; a new writer is made for each call.
            using (PDUWriter writer = new PDUWriter(this.Stream, true))
            {
                // These three PDUs end the association from the sender's side, so no further PDU
                // is expected after them.
                bool close = (pdu.PDUType == PDUType.A_RELEASE_RP || pdu.PDUType == PDUType.A_ABORT || pdu.PDUType == PDUType.A_ASSOCIATE_RJ);

                // This is set before writing, so a Write made inside a receive handler decides
                // whether the Read loop goes on.
                this.NextRead = !close;

                writer.Write(pdu);
            }
        }

        /// <summary>
        /// Controls the Read loop. Handlers can also set it to get another PDU without writing one.
        /// </summary>
        public bool NextRead { get; set; }

        public void Read()
        {
            using (PDUReader reader = new PDUReader(this.Stream, true))
            {
                // Forces at least one PDU to be read.
                this.NextRead = true;

                while (this.NextRead)
                {
                    // The flag is cleared before dispatch, so if the handler neither writes nor
                    // sets NextRead, the loop stops after this PDU.
                    this.NextRead = false;

                    // Blocks until a full header and body arrive, and an unknown type byte already
                    // throws inside PDUReader.
                    PDU pdu = reader.Read();
                    if (pdu == null) throw new NullReferenceException("pdu");

                    switch (pdu.PDUType)
                    {
                        case PDUType.A_ASSOCIATE_RQ:
                            this.OnReceiveAAssociateRequest(new ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU>(pdu as A_ASSOCIATE_RQ_PDU)); break;
                        case PDUType.A_ASSOCIATE_AC:
                            this.OnReceiveAAssociateAcknowledge(new ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU>(pdu as A_ASSOCIATE_AC_PDU)); break;
                        case PDUType.A_ASSOCIATE_RJ:
                            this.OnReceiveAAssociateReject(new ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU>(pdu as A_ASSOCIATE_RJ_PDU)); break;
                        case PDUType.A_RELEASE_RQ:
                            this.OnReceiveAReleaseRequest(new ReceivePDUEventArgs<A_RELEASE_RQ_PDU>(pdu as A_RELEASE_RQ_PDU)); break;
                        case PDUType.A_RELEASE_RP:
                            this.OnReceiveAReleaseResponse(new ReceivePDUEventArgs<A_RELEASE_RP_PDU>(pdu as A_RELEASE_RP_PDU)); break;
                        case PDUType.A_ABORT:
                            this.OnReceiveAAbort(new ReceivePDUEventArgs<A_ABORT_PDU>(pdu as A_ABORT_PDU)); break;
                        case PDUType.P_DATA_TF:
                            this.OnReceivePDataTransfer(new ReceivePDUEventArgs<P_DATA_TF_PDU>(pdu as P_DATA_TF_PDU)); break;
                        default:
                            throw new InvalidCastException("pdu.PDUType");
                    }
                }
            }
        }


        // Abstract Service
        #region "A-ASSOCIATE-RQ"
        public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU>> ReceiveAAssociateRequest;

        protected virtual void OnReceiveAAssociateRequest(ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU> e)
        {
            // Handlers run synchronously inside the Read loop. With no subscriber the PDU is
            // dropped, and the loop ends unless NextRead is set elsewhere.
            if (this.ReceiveAAssociateRequest != null) this.ReceiveAAssociateRequest(this, e);
        }
        #endregion
        #region "A-ASSOCIATE-AC"
        public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU>> ReceiveAAssociateAcknowledge;

        protected virtual void OnReceiveAAssociateAcknowledge(ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU> e)
        {
            if (this.ReceiveAAssociateAcknowledge != null) this.ReceiveAAssociateAcknowledge(this, e);
        }
        #endregion
        #region "A-ASSOCIATE-RJ"
        public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU>> ReceiveAAssociateReject;

        protected virtual void OnReceiveAAssociateReject(ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU> e)
        {
            if (this.ReceiveAAssociateReject != null) this.ReceiveAAssociateReject(this, e);
        }
        #endregion
        #region "A-RELEASE-RQ"
        public event EventHandler<ReceivePDUEventArgs<A_RELEASE_RQ_PDU>> ReceiveAReleaseRequest;

        protected virtual void OnReceiveAReleaseRequest(ReceivePDUEventArgs<A_RELEASE_RQ_PDU> e)
        {
            if (this.ReceiveAReleaseRequest != null) this.ReceiveAReleaseRequest(this, e);
        }
        #endregion
        #region "A-RELEASE-RP"
        public event EventHandler<ReceivePDUEventArgs<A_RELEASE_RP_PDU>> ReceiveAReleaseResponse;

        protected virtual void OnReceiveAReleaseResponse(ReceivePDUEventArgs<A_RELEASE_RP_PDU> e)
        {
            if (this.ReceiveAReleaseResponse != null) this.ReceiveAReleaseResponse(this, e);
        }
        #endregion
        #region "A-ABORT"
        public event EventHandler<ReceivePDUEventArgs<A_ABORT_PDU>> ReceiveAAbort;

        protected virtual void OnReceiveAAbort(ReceivePDUEventArgs<A_ABORT_PDU> e)
        {
            if (this.ReceiveAAbort != null) this.ReceiveAAbort(this, e);
        }
        #endregion
        #region "A-P-DATA-TF"
        public event EventHandler<ReceivePDUEventArgs<P_DATA_TF_PDU>> ReceivePDataTransfer;

        protected virtual void OnReceivePDataTransfer(ReceivePDUEventArgs<P_DATA_TF_PDU> e)
        {
            if (this.ReceivePDataTransfer != null) this.ReceivePDataTransfer(this, e);
        }
        #endregion


        /// <summary>
        /// Fixed at construction and read only by Dispose.
        /// </summary>
        private bool LeaveOpen { get; }

        #region IDisposable Support
        private bool _disposedValue = false; // 중복 호출을 검색하려면

        /// <summary>
        /// Only the first call acts: with LeaveOpen the stream is just flushed, otherwise it is
        /// closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (this.Stream != null)
                    {
                        if (this.LeaveOpen) this.Stream.Flush();
                        else this.Stream.Close();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
