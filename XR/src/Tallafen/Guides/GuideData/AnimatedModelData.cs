using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary>
        /// <para>This class stores information on individual AnimatedModels, which are defined as multiple CAD objects 
        /// with a defined transform related to each model (that way, they can 'move' around).</para>
        /// </summary>
        public class AnimatedModelData
        {
            #region Public Properties

            /// <summary> Returns the string name for this animated model data.</summary>
            public string Name
            {
                // Changing HideScenery here has no effect on the HideScenery flag stored in each
                // StepData.
                get { return _name; }
            }

            /// <summary> Returns the bool value for whether or not the user should hide the rest of the scene.</summary>
            public bool HideScenery
            {
                get { return _hideScenery; }
            }

            /// <summary> Returns the data model to which this data is attached.</summary>
            public Model ModelData
            {
                get { return _model; }
            }

            /// <summary> Returns the AnimatedModel object related to this data in the scene.</summary>
            public AnimatedModel LinkedAnimatedModel
            {
                get { return _linkedModel; }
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

            #region Private Variables

            /// <summary> The Name for this animated model data. </summary>
            private string _name;

            /// <summary> The hide scenery setting for this animated model data. </summary>
            private bool _hideScenery;

            /// <summary> The data model to which this data is attached. </summary>
            private Model _model;

            /// <summary> The animated model in the scene. </summary>
            private AnimatedModel _linkedModel;

            /// <summary> A list of StepData for this object.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();
            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML Animated Model component.
            /// The data is loaded into a Data.AnimatedModelData strurecture.
            /// 
            /// </summary>
            /// <param name="animModel"></param>
            /// <param name="model"></param>
            public AnimatedModelData(XML.GuideXML.AnimatedModel animModel, Model model)
            {
                // HideScenery is not read from XML on this path, so it starts false. Only the
                // per-step values carry it.
                _name = animModel.Name;
                _model = model;
                foreach (var position in animModel.Positions)
                {
                    // Positions without a step ID are dropped, so two of them cannot clash on the
                    // empty key.
                    if (position.StepId == Guid.Empty)
                    {
                        UnityEngine.Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else
                    {
                        _stepDataCollection.Add(new StepData(position));
                    }
                }
            }
            
            /// <summary>  
            /// 
            /// This constructor loads data from an AnimatedModel and its related model.
            /// The data is loaded into a Data.AnimatedModelData strurecture.
            /// 
            /// </summary>
            /// <param name="animatedModel"></param>
            /// <param name="model"></param>
            public AnimatedModelData(AnimatedModel animatedModel, Model model)
            {
                _name = animatedModel.Name;
                _model = model;
                _linkedModel = animatedModel;
            }
            #endregion

            #region Public Methods

            /// <summary> Given a step guid, returns the data from this object that corresponds with it.</summary>
            /// <param name="stepId"></param>      
            public StepData GetStepData(Guid stepId)
            {
                // A missing step gets a new hidden entry at the origin, added permanently.
                if (!_stepDataCollection.Contains(stepId))
                {
                    _stepDataCollection.Add(new StepData(stepId));
                }
                return _stepDataCollection[stepId];
            }

            #endregion

            #region Public Setting Methods

            /// <summary>   Sets the string name for this animated model data.</summary>
            /// <param name="name"></param>
            public void SetName(string name)
            {
                _name = name;
            }

            /// <summary>   Sets the AnimatedModel object in the scene to which this data is linked.</summary>
            /// <param name="model"></param>
            public void SetLinkedModel(AnimatedModel model)
            {
                _linkedModel = model;
            }

            /// <summary>   Sets a bool value indicating whether the user should hide the scenery or not.</summary>
            /// <param name="hideScenery"></param>
            public void SetHideScenerySetting(bool hideScenery)
            {
                _hideScenery = hideScenery;
            }

            /// <summary>   Sets the data model to which this data is attached. </summary>
            /// <param name="model"></param>
            public void SetModel(Model model)
            {
                _model = model;
            }
            #endregion
        }
    }
}
