/*
 * Defines the data passed through EventCenter: how a listener is stored, what a dispatched event
 * carries, and the event key names. EventCenter removes a listener with ListenerType.Single after
 * calling it once; Default listeners stay until they are removed.
 */
namespace VELTALIX
{
    public enum ListenerType { Default, Single }

    public delegate void OnEventDelegate(EventInfo info);

    public class EventListener
    {
        private string _listenerName;
        public string listenerName
        {
            get { return _listenerName; }
            set { _listenerName = value; }
        }

        private object _listener;
        public object listener
        {
            get { return _listener; }
            set { _listener = value; }
        }

        private OnEventDelegate _callback;
        public OnEventDelegate callback
        {
            get { return _callback; }
            set { _callback = value; }
        }

        private ListenerType _listenerType;
        public ListenerType listenerType
        {
            get { return _listenerType; }
            set { _listenerType = value; }
        }

        /// <summary>
        /// type holds the name EventCenter builds from the handler's type and method, which is used
        /// to find duplicates and to pick entries for removal.
        /// </summary>
        public EventListener(string type, object listener, OnEventDelegate callback, ListenerType listenerType = ListenerType.Default)
        {
            this._listenerName = type;
            this._listener = listener;
            this._callback = callback;
            this._listenerType = listenerType;
        }
    }
    /// <summary>
    /// 事件信息;(传进来的data与其它类型不同)
    /// </summary>
    public class EventInfo
    {
        /// <summary>
        /// Empty string when built from a bare payload, and null when built from the
        /// origin-and-data constructor.
        /// </summary>
        public string eventType { get; set; }
        public object data { get; set; }

        public object origionData { get; set; }

        public EventInfo(string key, object data)
        {
            this.eventType = key;
            this.data = data;
        }

        public EventInfo(object origionData, object data)
        {
            this.data = data;
            this.origionData = origionData;
        }

        public EventInfo(object param)
        {
            this.eventType = "";
            this.data = param;
        }

        public EventInfo(string key, object origionData, object data)
        {
            this.eventType = key;
            this.data = data;
            this.origionData = origionData;
        }
    }

    /// <summary>
    /// 事件关键字
    /// </summary>
    public class EventKey
    {
        /// <summary>
        /// Each value equals its name, so a string literal and the constant reach the same
        /// listeners.
        /// </summary>
        public const string StartGame = "StartGame";
        public const string PetList = "PetList";
    }
}
