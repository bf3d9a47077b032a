/*
 * Tracks which single message holds a show slot, keeping an id and a showing flag under one lock
 * so threads see both change together. A slot is claimed with TryAcquireShowSlot or
 * SetIsShowingMessage(id, true) and freed with ReleaseShowSlot or SetIsShowingMessage(id, false),
 * and a free takes effect only when its id matches the stored one.
 */
namespace Evritra.MessagingPlugin.Notification
{
    public class MessageState
    {
        #region Properties

        private readonly object _lockObj = new object();

        private string _messageId;
        private bool _isMessageShowing = false;

        public string MessageId
        {
            get
            {
                lock (_lockObj)
                {
                    return _messageId;
                }
            }
            // Setting the id leaves the flag as it is, so a later release must use this new id to
            // free the slot.
            set
            {
                lock (_lockObj)
                {
                    _messageId = value;
                }
            }
        }

        public bool IsShowingMessage
        {
            get
            {
                lock (_lockObj)
                {
                    return _isMessageShowing;
                }
            }
        }

        #endregion

        public bool TryAcquireShowSlot(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return false;
            }

            lock (_lockObj)
            {
                // Any showing message blocks a claim, even one with the same id: a second
                // TryAcquireShowSlot("A") while "A" shows returns false.
                if (_isMessageShowing)
                {
                    return false;
                }

                _messageId = messageId;
                _isMessageShowing = true;
                return true;
            }
        }

        public void ReleaseShowSlot(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return;
            }

            lock (_lockObj)
            {
                // A release from a message that no longer owns the slot is ignored, so with "A"
                // showing, ReleaseShowSlot("B") changes nothing. After a match the id stays
                // stored, and MessageId still reads "A".
                if (_messageId == messageId)
                {
                    _isMessageShowing = false;
                }
            }
        }

        /// <summary>
        /// Unlike TryAcquireShowSlot, this method does not reject a null or empty id, and stores it
        /// when the slot is free.
        /// </summary>
        public void SetIsShowingMessage(string id, bool value)
        {
            lock (_lockObj)
            {
                if (value)
                {
                    if (!_isMessageShowing)
                    {
                        _messageId = id;
                        _isMessageShowing = true;
                        return;
                    }

                    // already showing; only renew if it's the same message
                    if (_messageId == id)
                    {
                        _isMessageShowing = true;
                    }
                    return;
                }

                if (_messageId == id)
                {
                    _isMessageShowing = false;
                }
            }
        }
    }
}
