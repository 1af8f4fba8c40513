using System;
using System.Xml.Serialization;

namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    public delegate void ModelChangedHandler( object sender, EventArgs e );

    /// <summary>
    /// Base of the serializable models: tracks unsaved changes and tells subscribers of each change.
    /// </summary>
    public abstract class Model
    {
        private bool _isDirty = false;

        public event ModelChangedHandler OnModelChanged;

        /// <summary>
        /// Replaces every setting with those of another model of the same type.
        /// </summary>
        public abstract void Copy( Model m );

        /// <summary>
        /// Whether the model has changed since it was last saved or loaded. Not part of the file.
        /// </summary>
        [ XmlIgnore ]
        public bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; }
        }

        /// <summary>
        /// Raises OnModelChanged to every subscriber.
        /// </summary>
        protected void ModelHasChanged( object sender, EventArgs e )
        {
            if (OnModelChanged != null)
                OnModelChanged( sender, e );
        }
    }

    public enum EventType
    {
        LoadComplete
    }

    /// <summary>
    /// A change of the model as a whole, such as the end of a load.
    /// </summary>
    public class ModelEventArgs : EventArgs
    {
        private EventType _type;

        public ModelEventArgs( EventType type )
        {
            _type = type;
        }

        public EventType Type
        {
            get { return _type; }
        }
    }
}
