using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// This class stores and regulates data scaffolding for each instance of these shapes
        /// </summary>
        public class ShapeInstance
        {
            #region Public Properties

            /// <summary>
            /// Returns the data type of shape to which this instance belongs.
            /// </summary>
            public Shape ParentShape
            {
                get { return _shape; }
            }

            /// <summary>
            /// Returns a GuideShape object.  The GuideShape object is the object which lives in the scene with this data in it.
            /// </summary>
            public GuideShape LinkedShape
            {
                get { return _linkedShape; }
            }

            /// <summary>
            /// Gets a string containing the label that should appear for this shape.
            /// </summary>
            public string Label
            {
                get { return _label; }
            }

            /// <summary>
            /// 	Gets the animation type. This value determines whether or not the shape should
            /// rotate or 'wiggle' back and forth.
            /// </summary>
            /// <value>
            /// 	The type of the animation.
            /// </value>
            public ShapeAnimationType AnimationType
            {
                get { return _animationType; }
            }

            /// <summary>Gets the hand type. This value determines whether or not this shape should only appear for a certain wrist.</summary>
            public HandType HandType
            {
                get { return _handType; }
            }

            /// <summary>Gets a value that helps set the general area of the shape. This does not control order of blending.</summary>
            public int BlendState
            {
                get { return _blendState; }
            }

            /// <summary> Gets the color of the shape.</summary>
            public Color Color
            {
                get { return _color; }
            }

            /// <summary> Returns the _stepDataCollection member as a List<StepData> object.</summary>
            public List<StepData> StepDataOutputForSaving
            {
                get
                {
                    var output = new List<StepData>();
                    foreach (var element in _stepDataCollection)
                    {
                        output.Add(element);
                    }
                    return output;
                }
            }

            #endregion

            #region Internal Variables

            /// <summary> Stores the list of steps and their data.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();

            #endregion

            #region Private Variables

            /// <summary> Stores the data type of shape to which this instance belongs.</summary>
            private Shape _shape;

            /// <summary> Stores the associate guideshape in the scene.</summary>
            private GuideShape _linkedShape;

            /// <summary> Stores the label for this shape.</summary>
            private string _label = "";

            /// <summary> Stores the animation type. This value determines whether or not the shape should rotate or 'wiggle' back and forth.</summary>
            private ShapeAnimationType _animationType;

            /// <summary> Stores the hand type. This value determines whether or not this shape should only appear for a certain wrist.</summary>
            private HandType _handType;

            /// <summary> Stores a value that helps set the general area of the shape. This does not control order of blending.</summary>
            private int _blendState;

            /// <summary> Stores the color of the shape.</summary>
            private Color _color = Color.red;

            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML shape instance.
            /// The data is loaded into a Data.ShapeInstance strurecture.
            /// 
            /// </summary>
            /// <param name="parentShape"></param>
            /// <param name="instance"></param>
            public ShapeInstance(Shape parentShape, XML.GuideXML.ShapeInstance instance)
            {
                _shape = parentShape;
                _label = instance.Label;
                // Each field below keeps its default when parsing fails: the enum default, 0, or
                // red.
                if (ShapeAnimationType.TryParse(instance.AnimationType, out ShapeAnimationType tempAnimType))
                {
                    _animationType = tempAnimType;
                }

                if (int.TryParse(instance.BlendState, out int tempBlendState))
                {
                    _blendState = tempBlendState;
                }

                // Uses Unity's HTML colour parser, so both named colours and "#RRGGBB" or
                // "#RRGGBBAA" hex strings are accepted.
                if (ColorUtility.TryParseHtmlString(instance.Color, out Color tempcolor))
                {
                    _color = tempcolor;
                }

                foreach (var position in instance.ShapePositions)
                {
                    // Positions without a step ID are dropped and won't be saved.
                    if (position.StepId == System.Guid.Empty)
                    {
                        Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else
                    {
                        _stepDataCollection.Add(new StepData(position));
                    }
                }
            }

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideShape and its related parent shape.
            /// The data is loaded into a Data.ShapeInstance strurecture.
            /// 
            /// </summary>
            /// <param name="parentShape"></param>
            /// <param name="shape"></param>
            public ShapeInstance(Shape parentShape, GuideShape shape)
            {
                _shape = parentShape;
                _linkedShape = shape;
            }

            #endregion

            #region Public Internal Work Methods

            /// <summary>    Given a GUID of a step, return the step data in the _stepDataCollection.StepData that matches the GUID.</summary>
            /// <param name="stepId">THe GUID of the step to which we want to look up StepData.</param>
            /// <returns></returns>
            public StepData GetStepData(System.Guid stepId)
            {
                // Like the others, a missing step gets a hidden entry. The explicit false just
                // repeats StepData's default.
                if (!_stepDataCollection.Contains(stepId))
                {
                    var dataToAdd = new StepData(stepId);
                    dataToAdd.SetVisibilityState(false);
                    _stepDataCollection.Add(dataToAdd);
                }
                return _stepDataCollection[stepId];
            }
            #endregion

            #region Public Setting Methods

            /// <summary>
            /// Links this shape instance to a shape in the scene.
            /// </summary>
            /// <param name="dataShape"></param>The data shape in which this instancce lecides.
            /// <param name="shape"></param>The actual shape in the scene connected to this data.
            public void SetLinkedShape(Shape dataShape, GuideShape shape)
            {
                // This can also move the instance under a different parent Shape. It is not added
                // to that Shape's list or removed from the old one.
                _shape = dataShape;
                _linkedShape = shape;
            }

            /// <summary>
            /// <para>Sets the shape animation type, which is a enum for whether or not the shape should</para>
            /// move back and forth.
            /// </summary>
            public void SetShapeAnimationType(ShapeAnimationType animationType)
            {
                _animationType = animationType;
            }
            /// <summary>
            /// Sets the hand type, which controls whether or not this shape only appears for one wrist.
            /// </summary>
            public void SetHandType(HandType handType)
            {
                _handType = handType;
            }

            /// <summary>    Sets the string text as the shape instance's label.</summary>
            /// <param name="text"></param>     The text we want to set as this shape instance's label.
            public void SetLabel(string text)
            {
                _label = text;
            }

            /// <summary>
            /// 
            /// Sets a color on a shape instance; this should be the color of the shape.
            /// Specify an alpha channel to be nice.
            /// 
            /// </summary>
            /// <param name="color"></param>
            public void SetColor(Color color)
            {
                _color = color;
            }

            /// <summary>
            /// Sets the blend state of the shape, which controls whether an overlapping arrow or highlight 
            /// is blended inside of them or outside of them.  eg, whether an arrow appears on the inside or outside of a nut.
            /// </summary>
            /// <param name="blendState"></param>The integer representing which state this object gets.
            public void SetBlendState(int blendState)
            {
                // The value is stored without any range check.
                _blendState = blendState;
            }
            #endregion
        }
    }
}
