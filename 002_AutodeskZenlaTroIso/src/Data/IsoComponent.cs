/*
 * Pairs a component's geometric model with the component used to draw it, under a numeric id and
 * the configurations applied to it. Ids come from a static counter shared by all instances. The
 * indexer picks model or representation by ModelType, and Clone deep-copies both components while
 * keeping the id and sharing the configuration objects.
 */
using System;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Properties;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    ///     IsoComponent
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Id = {Id} [{(Model != null) ? Model.GetType().Name : null,nq}]")]
    public class IsoComponent
    {
        private IsoConfig _config;
        private IsoConfig _alternativeConfig;

        /// <summary>
        /// The geometric component; the one-argument constructor makes Representation a clone of
        /// it, so the two start equal but change independently.
        /// </summary>
        public Component Model;

        [XmlAttribute]
        public long Id { get { return _id; } set { _id = value; if (value > CurrentId) CurrentId = value; } }
        private long _id;
        /// <summary>
        /// Shared counter for all instances and not thread-safe. Ids start at 1; the copy
        /// constructor keeps the source id, while AssignNewId issues a fresh one. An id set from
        /// outside (e.g. read from XML) raises the counter, so later new ids don't repeat it.
        /// </summary>
        protected static long CurrentId = 0;
        [XmlIgnore]
        public IsoConfig Config
        {
            get { return _config; }
            set {
                // Setting a configuration pushes its symbol scale onto a Fitting representation,
                // overriding the default of 20; a representation assigned after this keeps its own
                // scale.
                _config = value;
                //Update Scale for fitting representation
                if (Representation != null && Representation is Fitting)
                {
                    (Representation as Fitting).Scale = value.Symbols.Scale;
                }
            }
        }

        [XmlIgnore]
        public IsoConfig AlternativeConfig
        {
            get { return _alternativeConfig; }
            set { _alternativeConfig = value; }
        }

        public Component Representation;

        public IsoComponent()
        {
        }

        public IsoComponent(Component component)
        {
            if (component == null)
            {
                throw new ArgumentNullException();
            }
            // Pre-increment issues the next id, so the first component gets 1; the Id setter then
            // keeps the counter at least this value.
            Id = ++CurrentId;
            Model = component;
            Representation = component.Clone();
        }

        /// <summary>
        /// Model and representation are taken as given and not cloned, so the caller keeps shared
        /// references to both.
        /// </summary>
        public IsoComponent(Component compGeo, Component compRep)
        {
            if (compRep == null || compGeo == null)
            {
                throw new ArgumentNullException();
            }
            Id = ++CurrentId;
            Model = compGeo;
            Representation = compRep;
        }

        public IsoComponent(IsoComponent isoc)
        {
            if (isoc == null)
            {
                throw new ArgumentNullException();
            }
            // The copy keeps the source id, so two live objects share it until AssignNewId is
            // called; Config is assigned while Representation is still null, so the scale update
            // is skipped and the cloned representation keeps the source's scale.
            Id = isoc.Id;
            Config = isoc.Config;
            AlternativeConfig = isoc.AlternativeConfig;
            // Both components are cloned, so edits to the copy do not reach the source; the
            // configuration objects stay shared.
            Model = isoc.Model.Clone();
            Representation = isoc.Representation.Clone();
        }

        public void AssignNewId()
        {
            Id = ++CurrentId;
        }

        [XmlIgnore]
        public Component this[ModelType type]
        {
            get
            {
                switch (type)
                {
                    case ModelType.Geometric:
                        return Model;
                    case ModelType.Representation:
                        return Representation;
                }
                // An unknown ModelType throws ArgumentOutOfRangeException here, while the setter
                // below throws IndexOutOfRangeException for the same case.
                throw new ArgumentOutOfRangeException();
            }
            set
            {
                switch (type)
                {
                    case ModelType.Geometric:
                        Model = value;
                        return;
                    case ModelType.Representation:
                        Representation = value;
                        return;
                }
                throw new IndexOutOfRangeException();
            }
        }

        public IsoComponent Clone()
        {
            return new IsoComponent(this);
        }

        public override string ToString()
        {
            return string.Format(Resources.ToStringIsoComponent,
                Id,
                (Model != null ? Model.GetType().Name : null));
        }
    }
}
