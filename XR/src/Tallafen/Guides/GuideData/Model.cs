using System;
using System.Collections.Generic;
using Tallafen.Guides.XML;
using UnityEngine;
using XR.External;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> Represents a 3D file of a CAD model.</summary>
        public class Model
        {
            #region Public Properties
            /// <summary> A unique identifier. </summary>
            public Guid Id { get;  }

            /// <summary> The name. </summary>
            public string Name
            {
                // Name, CADFile and Thumbnail change only through the setters below.
                get { return _name; }
            }
            private string _name;

            /// <summary> The thumbnail. </summary>
            public Sprite Thumbnail { get; private set; }

            /// <summary> File path to the model. </summary>
            public CADFile CADFile {
                get { return _cadFile; }
            }

            /// <summary> A list of Component objects attached to this model.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Component> Components
            {
                get
                {
                    // These are live read-only views over the internal lists, so adds and removes
                    // done through this class show up in them straight away.
                    return _components.AsReadOnly();
                }
            }

            /// <summary> A list of Assembly objects attached to this model.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Assembly> Assemblies
            {
                get
                {
                    return _assemblies.AsReadOnly();
                }
            }

            /// <summary> A list of AnimatedModel objects attached to this model. Represents 'parts', AKA components that move.</summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<AnimatedModelData> AnimatedModels
            {
                get
                {
                    return _animatedModels.AsReadOnly();
                }
            }

            #endregion

            #region Private Variables
            private CADFile _cadFile;

            private List<Component> _components = new List<Component>();

            // We need to store the assemblies as part of the model data
            private List<Assembly> _assemblies = new List<Assembly>();

            // We need to store animated models as part of the model data
            private List<AnimatedModelData> _animatedModels = new List<AnimatedModelData>();
            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// Core constructor for models.
            /// 
            /// </summary>
            /// <param name="modelToRead"></param>
            public Model(XML.GuideXML.Model modelToRead)
            {
                // The XML Id is used as-is. Unlike Task, an empty Guid is not replaced here.
                Id = modelToRead.Id;
                _name = modelToRead.Name;
                Thumbnail = modelToRead.Thumbnail;

                // Handle Components
                foreach (var comp in modelToRead.Components)
                {
                    // Components are added in file order, and each Component's InstanceID is its
                    // index in this list. Reordering or removing one changes the InstanceID of
                    // every component after it.
                    _components.Add(new Component(comp, this));
                }

                // Handle Assemblies
                foreach (var assembly in modelToRead.Assemblies)
                {
                    // Assemblies with no nodes and no node groups are dropped on load, so they
                    // won't be written back when the guide is saved.
                    if (assembly.Nodes.Count == 0 && assembly.NodeGroups.Count == 0) continue;
                    // The XML assembly constructor does not set the Assembly's parent model, so
                    // these assemblies have no back reference to this model.
                    _assemblies.Add(new Data.Assembly(assembly));
                }

                //Handle Animated Models
                foreach (var animatedModel in modelToRead.AnimatedModels)
                {
                    // Animated models keep their file order and are given this model as their
                    // owner.
                    _animatedModels.Add(new AnimatedModelData(animatedModel, this));
                }
            }

            #endregion

            #region Public Methods
            /// <summary> Creates a new component for this model, based on a GuidesComponent object.</summary>
            /// <param name="component"></param>
            /// <returns></returns>
            public Data.Component CreateNewComponentData(GuidesComponent component)
            {
                _components.Add(new Component(component, this));
                // Returns the instance just added. Its InstanceID is Count - 1 at that moment.
                return _components[_components.Count - 1];
            }

            /// <summary> Creates a new assembly for this model, based on a GuideAssembly object.</summary>
            /// <param name="assembly"></param>
            /// <returns></returns>
            public Data.Assembly CreateNewAssemblyData(GuideAssembly assembly)
            {
                _assemblies.Add(new Assembly(assembly, this));
                // Unlike the XML path, a new assembly is kept even if it has no nodes yet. If it
                // is saved while still empty, the next load will drop it.
                return _assemblies[_assemblies.Count - 1];
            }

            /// <summary> Creates a new animated model data object for this model, based on an AnimatedModel object.</summary>
            /// <param name="animatedModel"></param>
            /// <param name="model"></param>
            /// <returns></returns>
            public Data.AnimatedModelData CreateNewAnimatedModelData(AnimatedModel animatedModel, Model model)
            {
                // The owner comes from the model parameter, not this instance, so a different
                // model can be passed in here.
                _animatedModels.Add(new AnimatedModelData(animatedModel, model));
                return _animatedModels[_animatedModels.Count - 1];
            }

            /// <summary> Removes a given component from _components.Components. </summary>
            /// <param name="component"></param> The component to remove.
            public void RemoveComponentFromData(Component component)
            {
                // A missing item is logged as an error and is otherwise ignored. Nothing is
                // thrown.
                if (_components.Contains(component))
                {
                    _components.Remove(component);
                }
                else Debug.LogError("Component not found");
            }

            /// <summary> Removes a given assembly from _assemblies.Assemblies</summary>
            /// <param name="assembly"></param> The assembly to remove.
            public void RemoveAssemblyFromData(Assembly assembly)
            {
                if (_assemblies.Contains(assembly))
                {
                    _assemblies.Remove(assembly);
                }
                else Debug.LogError("Assembly not found");

            }

            /// <summary> Removes a given animated model from _animatedModels.AnimatedModels</summary>
            /// <param name="model"></param> The animated model to remove.
            public void RemoveAnimatedModelFromData(AnimatedModelData model)
            {
                if (_animatedModels.Contains(model))
                {
                    _animatedModels.Remove(model);
                }
                else Debug.LogError("Animated model not found");
            }

            /// <summary> Based on a file, sets the model's CAD File.</summary>
            /// <param name="file"></param>The file path from which to load the model.
            public void SetCADFile(CADFile file)
            {
                // Nothing here sets the CAD file while loading from XML, so it stays null until
                // this is called.
                _cadFile = file;
            }

            /// <summary>    Sets the Model's thumbnail</summary>
            /// <param name="sprite"></param>The sprite we will set the thumbnail as.
            public void SetSprite(Sprite sprite)
            {
                Thumbnail = sprite;
            }

            /// <summary>  Simply sets the model's name to whatever text is submitted.</summary>
            /// <param name="name"></param>The text we want to set as the model's name.
            public void SetName(string name)
            {
                _name = name;
            }

            #endregion


        }//class
    }
} // namespace
