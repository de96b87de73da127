/*
 * Exception that carries a numeric error code with its message. ToString prints only
 * "errcode:…,errMsg: …", without the stack trace.
 */
using System;

namespace LoginQueryTicketPrinting
{
    public class SDKException : Exception
    {
        public SDKException(string description, int errcode) : base(description)
        {
            ErrCode = errcode;
        }

        public int ErrCode { get; set; }

        public override string ToString()
        {
            return String.Format("errcode:{0},errMsg: {1}",this.ErrCode,this.Message);
        }
    }
}
