using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> Information describing each top-level shape element read from XML</summary>
        public class Shape
        {
            #region Public Properties

            /// <summary>Gets the name alias for this shape.</summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary>Gets the ShapeType of this shape data.</summary>
            public ShapeType Type
            {
                get { return _type; }
            }

            /// <summary>
            /// Allows the shape to have a custom thumbnail, if needed.
            /// </summary>
            public Sprite Thumbnail
            {
                get { return _thumbnail; }
            }

            /// <summary>Gets the list of shapeinstances this shape contains.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<ShapeInstance> ShapeInstances
            {
                get
                {
                    return _shapeInstances.AsReadOnly();
                }
            }
            #endregion

            #region Private Variables

            /// <summary>This holds the name for the shape.</summary>
            private string _name;

            /// <summary> This holds the shape type for this shape data.</summary>
            private ShapeType _type;

            /// <summary> Allows the shape to have a custom thumbnail, if needed.</summary>
            private Sprite _thumbnail;

            /// <summary> A list containing all the shape instance data for this type.</summary>
            private List<ShapeInstance> _shapeInstances = new List<ShapeInstance>();

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML shape.
            /// The data is loaded into a Data.Shape strurecture.
            /// 
            /// </summary>
            /// <param name="shape"></param>
            public Shape(XML.GuideXML.Shape shape)
            {
                _name = shape.Name;
                // A type name that can't be parsed falls back to Arrow with an error logged, so
                // the file loads but the shape may look different.
                _type = GetTypeFromString(shape.Type);
                foreach (var instance in shape.ShapeInstances)
                {
                    // The thumbnail is never read from XML, so it stays null on this path.
                    _shapeInstances.Add(new ShapeInstance(this, instance));
                }
            }

            /// <summary>  
            /// 
            /// This constructor creates shape data from a name, thumbnail and shape type.
            /// The data is loaded into a Data.Shape strurecture.
            /// 
            /// </summary>
            /// <param name="name"></param>
            /// <param name="thumbnail"></param>
            /// <param name="type"></param>
            public Shape(string name, Sprite thumbnail, ShapeType type)
            {
                _name = name;
                _type = type;
                _thumbnail = thumbnail;
            }


            #endregion

            #region Public Methods

            /// <summary>    Given a GuideShape, creates a new shape instance for itself and stores it in its list of shape instances.</summary>
            /// <param name="shape"></param>
            /// <returns></returns>
            public ShapeInstance CreateNewShapeInstance(GuideShape shape)
            {
                _shapeInstances.Add(new ShapeInstance(this, shape));
                // Returns the instance that was just added.
                return _shapeInstances[_shapeInstances.Count - 1];

            }

            /// <summary>    Given a Sprite, sets that sprite as the shape data's thumbnail.</summary>
            /// <param name="thumbnail"></param>
            public void SetThumbnail(Sprite thumbnail)
            {
                _thumbnail = thumbnail;
            }
            #endregion

            #region Public Data Removal Methods

            /// <summary>    Given a ShapeInstance, try to find and remove it from the stored list of ShapeInstances.</summary>
            /// <param name="shape"></param>    
            public void RemoveShape(ShapeInstance shape)
            {
                // Removing an instance that is not in the list does nothing.
                if (_shapeInstances.Contains(shape))
                {
                    _shapeInstances.Remove(shape);
                }
            }
            #endregion

            #region Private methods

            /// <summary>    Tries to convert ShapeType from a string name to a ShapeType enum type.  </summary>
            /// <param name="type"></param>     The ShapeType name we're trying to convert.
            /// <returns></returns>
            private ShapeType GetTypeFromString(string type)
            {
                // Enum.TryParse also accepts numeric strings, and values that are not defined in
                // the enum, so not every accepted input is a named type.
                if (ShapeType.TryParse(type, out ShapeType t))
                    return t;
                Debug.LogErrorFormat("Can't get ShapeType! Input string: {0}", type);
                // Arrow is the fallback for unknown type names.
                return ShapeType.Arrow;
            }
            #endregion
        }
    }
}
