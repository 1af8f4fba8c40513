using System;
using System.Collections.Generic;

namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    public enum MessageType
    {
        Warning,
        Completion
    }

    /// <summary>
    /// One posted message.
    /// </summary>
    public class Message
    {
        private object _sender;
        private string _text;
        private DateTime _time;
        private MessageType _type;

        public Message(object sender, string text, DateTime time, MessageType type)
        {
            _sender = sender;
            _text = text;
            _time = time;
            _type = type;
        }

        public object Sender { get { return _sender; } }
        public string Text { get { return _text; } }
        public DateTime Time { get { return _time; } }
        public MessageType Type { get { return _type; } }
    }

    /// <summary>
    /// Keeps the messages posted by the controllers, in order, for the application to show.
    /// Messages may be posted from a worker thread.
    /// </summary>
    public class MessageMonitorModel
    {
        private List<Message> _messages = new List<Message>();

        public void PostMessage(Message m)
        {
            lock (_messages)
            {
                _messages.Add(m);
            }
        }

        public Message[] Messages
        {
            get
            {
                lock (_messages)
                {
                    return _messages.ToArray();
                }
            }
        }
    }
}
