/*
 * Holds the data for checking and updating parts against a spec. LongDescType is a two-instance
 * marker for where a long description comes from. PnP3dSpecCheckValue carries the update flag,
 * that marker and an untyped list of items. PnP3dSpecCheckKey names a part family within a spec,
 * with value equality over family id, spec name and description. PnP3dSpecCheckValueItem pairs a
 * drawing ObjectId with a shared native spec-part wrapper and a raw pointer to the part's new
 * value, and disposing it disposes the wrapper.
 */
using System;
using System.Collections;

using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ZenlaTro.PnP3dSpecUI
{
    /// <summary>
    /// With a private constructor, FromSpec and FromPart are the only instances. Values are
    /// compared by reference, like an enum.
    /// </summary>
    public class LongDescType
    {
        private LongDescType()
        { }
        
        // Use Instance in Spec
        public static LongDescType FromSpec = new LongDescType();
        
        // Use Instance in part
        public static LongDescType FromPart = new LongDescType();
    }
    

    /// <summary>
    /// indicate how many parts we have considered or will skip due to errors in all, not including pipe
    /// </summary>
    public class PnP3dSpecCheckValue
    {
        public PnP3dSpecCheckValue(bool bUpdatePartsEnabled, LongDescType descType)
        {
            this.m_bUpdatePartsEnabled = bUpdatePartsEnabled;
            this.m_descType = descType;
            // Items starts empty and is never null. Being an ArrayList, it leaves callers to cast
            // each entry.
            this.m_item = new ArrayList();
        }

        public bool IsUpdatePartsEnabled
        {
            get
            {
                return m_bUpdatePartsEnabled;
            }
            set
            {
                m_bUpdatePartsEnabled = value;
            }
        }

        public LongDescType DescriptionType
        {
            get
            {
                return m_descType;
            }

            set
            {
                m_descType = value;
            }
        }

        public ArrayList Items
        {
            get
            {
                return m_item;
            }
        }

        
        // indicate if need to update item attribute
        private bool m_bUpdatePartsEnabled; 

        // indicate which long description we use, from spec or from part
        private LongDescType m_descType; 

        private ArrayList m_item;
    }

    
    /// <summary>
    /// for drop down window, indicating the part in drop down window
    /// </summary>
    public class PnP3dSpecCheckKey
    {
        /// <summary>
        /// Empty strings rather than nulls let Equals, GetHashCode and ToString work on a default
        /// key.
        /// </summary>
        public PnP3dSpecCheckKey()
        {
            m_strPartFamilyId = string.Empty;
            m_strSpecName = string.Empty;
            m_specDescription = string.Empty;
        }

        /// <summary>
        /// Values are stored as given. Family id and spec name must not be null, because Equals and
        /// GetHashCode call methods on them. A null description is treated as empty.
        /// </summary>
        public PnP3dSpecCheckKey(string familyId, string specName, string specDescripton)
        {
            m_strPartFamilyId = familyId;
            m_strSpecName = specName;             
            m_specDescription = specDescripton;
        }

        public string PartFamilyId
        {
            get
            {
                return m_strPartFamilyId;
            }
            set
            {
                m_strPartFamilyId = value;
            }
        }

        public string SpecName
        {
            get
            {
                return m_strSpecName;
            }
            set
            {
                m_strSpecName = value;
            }
        }

        /// <summary>
        /// A null description reads as empty, which lets Equals treat a null description and an
        /// empty one as equal.
        /// </summary>
        public string SpecDescription
        {
            get
            {
                if (null == m_specDescription)
                {
                    return string.Empty;
                }
                else
                {
                    return m_specDescription;
                }
            }
            set
            {
                m_specDescription = value;
            }
        }

        /// <summary>
        /// The display text is the family id alone, or empty when it is null or empty.
        /// </summary>
        public override string ToString()
        {
            if ((null != m_strPartFamilyId) && (0 != m_strPartFamilyId.Length))
            {
                return m_strPartFamilyId;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// IsInstanceOfType accepts an object of this type or a derived type. All three strings are
        /// compared with ordinal, case-sensitive Equals. The description goes through its property,
        /// so null matches empty.
        /// </summary>
        public override bool Equals(Object o)
        {
            if (this.GetType().IsInstanceOfType(o) == true)
            {
                if (((PnP3dSpecCheckKey)o).m_strPartFamilyId.Equals(this.m_strPartFamilyId) &&
                    ((PnP3dSpecCheckKey)o).m_strSpecName.Equals(this.m_strSpecName) &&
                    ((PnP3dSpecCheckKey)o).SpecDescription.Equals(this.SpecDescription))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums the three string hashes, wrapping on overflow in the default unchecked context. A
        /// null description hashes like an empty one, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            string strDescription;
            if (null == m_specDescription)
            {
                strDescription = string.Empty;
            }
            else
            {
                strDescription = m_specDescription;
            }

            int val1 = m_strSpecName.GetHashCode() + m_strPartFamilyId.GetHashCode();
            return strDescription.GetHashCode() + val1;
        }

        private string m_strPartFamilyId;
        private string m_strSpecName;
        private string m_specDescription;
    }

    partial class AcPp3dSpecPartMgdSharedPtr : IDisposable
    {
        public unsafe AcPp3dSpecPartMgdSharedPtr(AcPp3dSpecPart* nativePtr)
        {
            m_nativePtr = nativePtr;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        unsafe AcPp3dSpecPart* m_nativePtr;
    }
    
    /// <summary>
    /// indicate the part info. which will be update soon
    /// </summary>
    public class PnP3dSpecCheckValueItem : IDisposable
    {
        /// <summary>
        /// Stores the id, the shared wrapper and the new-value pointer as given; nothing is copied
        /// here.
        /// </summary>
        internal unsafe PnP3dSpecCheckValueItem(ObjectId id, AcPp3dSpecPartMgdSharedPtr sharedObject, void* newValue)
        {
            this.m_partObjectId = id;
            this.m_3dSpecPartPointer = sharedObject;
            this.m_partNewValue = newValue;
        }

        public ObjectId PartObjectId
        {
            get
            {
                return m_partObjectId;
            }
            set
            {
                m_partObjectId = value;
            }
        }

        /// <summary>
        /// Dispose on this item releases only the wrapper, never this pointer.
        /// </summary>
        public unsafe void* PartNewValue
        {
            get
            {
                return m_partNewValue;
            }
            set
            {
                m_partNewValue = value;
            }
        }

        /// <summary>
        /// When disposing is false nothing is released, since the wrapper is a managed object.
        /// Disposing an item with a null wrapper is a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_3dSpecPartPointer != null)
                {
                    ((IDisposable)m_3dSpecPartPointer).Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        // catch the 3d spec part pointer
        AcPp3dSpecPartMgdSharedPtr m_3dSpecPartPointer;

        private ObjectId m_partObjectId;
        
        unsafe private void* m_partNewValue;
    }
}
