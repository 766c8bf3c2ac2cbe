/*
 * Base exception that carries a ResourceCode key next to its message. The constructors that take a
 * message copy it into ResourceCode, and subclasses overwrite that key in their own constructors,
 * which run after this one.
 */
using log4net;
using System;

namespace Beldato.Xamarin.Framework.Core.Exceptions
{
    public class HandledException : Exception
    {
        #region Properties

        /// <summary>
        /// Represent on the Xaml.resx the value on user friendly language
        /// </summary>        
        public string ResourceCode { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves ResourceCode null unless a derived constructor, such as NoConnectionException's,
        /// assigns it afterwards.
        /// </summary>
        public HandledException()
        {
            Log();
        }

        public HandledException(string message) : base(message)
        {
            ResourceCode = Message;
            Log();
        }

        public HandledException(string message, Exception inner) : base(message, inner)
        {
            ResourceCode = Message;
            Log();
        }

        #endregion Constructors

        protected void Log()
        {
        }

        /// <summary>
        /// Overridable; the base returns the raw Message, not anything looked up from ResourceCode.
        /// </summary>
        public virtual string GetUserFriendlyMessage()
        {
            return Message;
        }
    }
}
