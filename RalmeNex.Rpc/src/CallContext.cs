using RalmeNex.Diagnostics.Timing;
using ProtoBuf;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace RalmeNex.Rpc
{
    [Serializable]
    [GeneratedCode("System.Xml", "2.0.50727.832")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "urn:www.RalmeNex.com:IDA:data:v2.1", TypeName = "CallContext")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    [ProtoContract]
    public class CallContext : INotifyPropertyChanged, ICloneable
    {
        #region Fields

        private string _requestID;
        private string _connectionID;

        [NonSerialized]
        [XmlIgnore]
        private TimingTrail _timingTrail = null;

        #endregion Fields

        #region Constructors

        public CallContext() : this(string.Empty)
        {
        }

        public CallContext(string connectionID)
        {
            _requestID = Guid.NewGuid().ToString();
            _connectionID = connectionID;
        }

        public CallContext(string id, string connectionId)
        {
            _requestID = id;
            _connectionID = connectionId;
        }

        #endregion Constructors

        #region Properties

        [XmlElement(ElementName = "Id")]
        [ProtoMember(1)]
        public string Id
        {
            get { return _requestID; }
            set
            {
                if (_requestID != value)
                {
                    _requestID = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        [XmlElement(ElementName = "ConnectionId")]
        [ProtoMember(2)]
        public string ConnectionId
        {
            get { return _connectionID; }
            set
            {
                if (_connectionID != value)
                {
                    _connectionID = value;
                    OnPropertyChanged("ConnectionId");
                }
            }
        }

        [XmlIgnore]
        public TimingTrail TimingTrail
        {
            get
            {
                if (_timingTrail == null)
                    _timingTrail = new TimingTrail();
                return _timingTrail;
            }
            private set
            {
                _timingTrail = value;
            }
        }

        #endregion Properties

        #region Methods

        public void StartTiming()
        {
            if (_timingTrail == null)
            {
                _timingTrail = new TimingTrail(true);
            }
            else
            {
                if (!_timingTrail.Started)
                {
                    _timingTrail.Start();
                }
            }
        }

        public void OverrideTiming(TimingTrail trail)
        {
            TimingTrail = trail;
        }

        #endregion Methods

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChangedEventHandler e = this.PropertyChanged;
            if (e != null)
            {
                e(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged Implementation

        #region ICloneable Implementation
        public override string ToString()
        {
            return string.Format("request id [{0}] - connection id [{1}]", _requestID, _connectionID);
        }

        public CallContext Clone()
        {
            var context = new CallContext(this.ConnectionId);
            context.Id = this.Id;
            context.TimingTrail = TimingTrail.Clone();
            return context;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion ICloneable Implementation
    }
}
