/*
 * A log4net appender that passes each logging event to SDKwrapper.cloud_pay_app_log_upload as
 * zero-terminated UTF-8 JSON holding a numeric level and the rendered message.
 */
using log4net.Appender;
using log4net.Core;


namespace LoginQueryTicketPrinting
{
    class LogUploadRequest
    {
        public int level { get; set; }
        public string log { get; set; }
    }

    class UploadAppender : AppenderSkeleton
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            var log = new LogUploadRequest { level = GetLevel(loggingEvent.Level), log = this.RenderLoggingEvent(loggingEvent) };
            SDKwrapper.cloud_pay_app_log_upload(Utility.String2Utf8(Utility.GetJson(log)));
        }

        /// <summary>
        /// Fatal maps to 4, Error to 3 and Warn to 2; every other level, Info and Debug included,
        /// maps to 1.
        /// </summary>
        private int GetLevel(Level level)
        {
            if (level == Level.Fatal)
            {
                return 4;
            }
            else if (level == Level.Error)
            {
                return 3;
            }
            else if (level == Level.Warn)
            {
                return 2;
            }
            else
            {
                return 1;
            }
        }
    }
}
