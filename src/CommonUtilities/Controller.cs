using System;
using System.Xml;
using System.Xml.Serialization;

namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    /// <summary>
    /// Base of the controllers: owns a model, saves and loads it as XML, and holds the monitor
    /// models that its messages and status go to.
    /// </summary>
    public class Controller
    {
        private Model _model = null;
        private StatusMonitorModel _statusMonitorModel = null;
        private MessageMonitorModel _messageMonitorModel = null;

        public Model ControllerModel
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// Whether the model has unsaved changes.
        /// </summary>
        public virtual bool IsDirty()
        {
            return _model.IsDirty;
        }

        /// <summary>
        /// Writes the model as one element, so that several controllers can write to one writer in
        /// turn. The model is clean afterwards.
        /// </summary>
        public virtual void Export(XmlWriter w)
        {
            new XmlSerializer(_model.GetType()).Serialize(w, _model);
            _model.IsDirty = false;
        }

        /// <summary>
        /// Reads one model of the same type from the reader's position and loads it. The model is
        /// clean afterwards.
        /// </summary>
        public virtual void Import(XmlReader r)
        {
            Model loaded = (Model) new XmlSerializer(_model.GetType()).Deserialize(r);
            _model.Copy(loaded);
            _model.IsDirty = false;
        }

        /// <summary>
        /// Loads the defaults of a new model of the same type.
        /// </summary>
        public virtual void Reset()
        {
            _model.Copy((Model) Activator.CreateInstance(_model.GetType()));
        }

        /// <summary>
        /// Called after a load, for subclasses to apply the loaded settings.
        /// </summary>
        public virtual void PostLoad()
        {
        }

        public virtual StatusMonitorModel StatusMonitorModel
        {
            get { return _statusMonitorModel; }
            set { _statusMonitorModel = value; }
        }

        public virtual MessageMonitorModel MessageMonitorModel
        {
            get { return _messageMonitorModel; }
            set { _messageMonitorModel = value; }
        }
    }
}
