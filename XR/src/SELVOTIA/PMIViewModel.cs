/*
 * Builds the in-scene PMI hierarchy for a model. ShowPMIView stores the definitions, makes the
 * first one current, starts one GeneratePMIDefinition coroutine per definition, and then fires
 * PMIViewModelLoaded, which can happen before those coroutines finish. Each definition coroutine
 * instantiates a root object under the model root and builds every dimension mesh through the
 * time-sliced GeneratePMIDimensionsCoroutine. It then groups dimensions by Type under new
 * PMIElement nodes, recurses through parts and attaches views, waiting for each nested coroutine
 * in turn. Nested dimension results come back through CoroutineWithData, whose last yielded value
 * is a dictionary keyed by dimension ID. SelectedPMIDefinitionChanged swaps the current definition
 * and raises CurrentPMIDefinitionChanged.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = System.Diagnostics.Debug;
using Unity.Collections;
using Unity.Mathematics;
using XR.CADLoad;
using XR.Utility;
using System.Diagnostics;
using System.Linq;


namespace SELVOTIA
{
	public class PMIViewModel : MonoBehaviour
	{
		#region RefrencesAndVariables

		[SerializeField] private GameObject _pmiDefinition = null;
		private PMIExperienceManager _linkedPMIExperience;
		[SerializeField] private GameObject _pmiPart = null;
		[SerializeField] private GameObject _pmiView = null;
		[SerializeField] private GameObject _pmiDimension = null;
		[SerializeField] private Material _fsolMaterial = null;

		private List<string> _zipFileNames = new List<string>();
		private List<PMIDefinition> _pmiDefinitions = new List<PMIDefinition>();
		private PMIDefinition _pmiDef;
		private Transform _modelRoot;
		private int _instanceId;
		#endregion
		public PMIDefinition CurrentPMIDefinition => _pmiDef;
		public List<PMIDefinition> AllPMIDefinitions => _pmiDefinitions;
		/// <summary>
		/// These are plain delegate fields rather than events, so assigning with = replaces any
		/// earlier handler instead of adding to it.
		/// </summary>
		public System.Action PMIViewModelLoaded = null;
		public System.Action<PMIDefinition> CurrentPMIDefinitionChanged = null;
		
		public void ShowPMIView(int instanceId, List<string> zipFileNames, List<PMIDefinition> pmiDefinions, Transform modelRoot = null)
		{
			_instanceId = instanceId;
			_zipFileNames = zipFileNames;
			_pmiDefinitions = pmiDefinions;
			_modelRoot = modelRoot;
			// set default pmi defintiion
			_pmiDef = pmiDefinions[0];
			AssemblyManager.Instance.Top();
			CreatePMIDefinitionStructure();
			// Each definition coroutine has only run up to its first yield at this point, so
			// listeners may see definitions whose DefinitionProcessed is still false.
			PMIViewModelLoaded?.Invoke();
		}

		public void SetLinkedPMIExperience(PMIExperienceManager pmiTallafen) { _linkedPMIExperience = pmiTallafen; }
		public void RemovePMI() { }

		/// <summary>
		/// The new definition becomes CurrentPMIDefinition before listeners are told, so a handler
		/// reading that property sees the new value.
		/// </summary>
		public void SelectedPMIDefinitionChanged(PMIDefinition newPMIDefinition)
		{
			_pmiDef = newPMIDefinition;
			CurrentPMIDefinitionChanged?.Invoke(_pmiDef);
		}

		private void SanitizePMIDefinition(PMIDefinition pmiDefinition)
		{
			// The flag check means SanitizeElement runs at most once per definition, even if the
			// definition is generated again.
			if (!pmiDefinition.DefinitionSanitized)
			{
				pmiDefinition.SanitizeElement();
			}
		}
		private void CreatePMIDefinitionStructure()
		{
			// The coroutines for all definitions run side by side across frames rather than one
			// after another, because this loop does not wait on them.
			for (int defIndex = 0; defIndex < _pmiDefinitions.Count; defIndex++)
			{
				UnityEngine.Debug.Log("Creating PMI Definition Structure");
				_pmiDefinitions[defIndex].InitialiseRoot();
				StartCoroutine(GeneratePMIDefinition(_pmiDefinitions[defIndex]));
			}
		}

		private IEnumerator GeneratePMIDefinition(PMIDefinition definition)
		{
			int pmiViewsElementCount = 1; //  must be set to 1 incase no views

			GameObject definitionGO = Instantiate(_pmiDefinition, _modelRoot);
			SanitizePMIDefinition(definition);
			Transform definitionTransform = definitionGO.transform;
			definitionTransform.localPosition = Vector3.zero;
			definitionTransform.localRotation = Quaternion.identity;
			// The root scale is the product of the model root's scale and the definition's own
			// RootScale.
			definitionTransform.localScale = Vector3.one * _modelRoot.GetModelScale() * definition.RootScale;

			// generate all the dimensions scheduled for the definition
			CoroutineWithData cd = new CoroutineWithData(this, GeneratePMIDimensionsCoroutine(definition.Dimensions, definitionTransform, 1f));
			// Waiting on the coroutine suspends this method until every dimension is built, so the
			// result cast below reads the final dictionary, not an intermediate null.
			yield return cd.coroutine;
			Dictionary<int, PMIDimension> pmiDimensionDictionary = (Dictionary<int, PMIDimension>)cd.result;

			//Sorting out the new dimension catagory
			Dictionary<string, PMIElement> tempPMIDimensionGrouping = new Dictionary<string, PMIElement>();
			List<PMIElement> tempPMISymbolGroupings = new List<PMIElement>();
			// Each distinct Type gets one new PMIElement child of the definition; for example,
			// dimensions of types A, B, A give two groupings, with A holding two dimensions.
			foreach (KeyValuePair<int, PMIDimension> pmiDimension in pmiDimensionDictionary)
			{
				string curType = pmiDimension.Value.Type;

				if (!tempPMIDimensionGrouping.ContainsKey(curType))
				{
					PMIElement newDimensionEntry = new PMIElement();
					newDimensionEntry.SetPMIElementValues(curType);

					newDimensionEntry.SetParentElement(definition);
					definition.AddChildElement(newDimensionEntry);

					tempPMIDimensionGrouping.Add(curType, newDimensionEntry);
					tempPMISymbolGroupings.Add(newDimensionEntry);
				}

				tempPMIDimensionGrouping[curType].AddChildElement(pmiDimension.Value);
				pmiDimension.Value.SetParentElement(tempPMIDimensionGrouping[curType]);
			}

			definition.PMISymbolGroupings = tempPMISymbolGroupings;

			// generate all the parts scheduled for the definition
			for (int pIndex = 0; pIndex < definition.Parts.Count; pIndex++)
			{
				// Yielding the started coroutine makes parts generate one at a time, each fully
				// built before the next begins.
				yield return StartCoroutine(GeneratePMIPart(definition.Parts[pIndex], definitionTransform, definition));
			}

			// Counts are calculated once all parts are attached but before any views are added.
			definition.CalculatePMIElementCounts();

			// With two views holding 3 and 4 dimensions, the total is 1 + 2 + 3 + 4 = 10.
			pmiViewsElementCount += definition.Views.Count;

			// generate all the views scheduled for the definition
			for (int viewIndex = 0; viewIndex < definition.Views.Count; viewIndex++)
			{
				yield return StartCoroutine(GeneratePMIView3D(definition.Views[viewIndex], definitionTransform, definition, pmiDimensionDictionary));

				pmiViewsElementCount += definition.Views[viewIndex].ChildElements.Count;
			}

			definition.SetPMIElementValues(definition.Tag, definitionGO);
			definition.TotalPMIViewsElementCount = pmiViewsElementCount;
			definition.SetPMIElementDepth(0);
			// This is set last, so it is true only once every part and view has been generated.
			definition.DefinitionProcessed = true;
			yield return null;
		}

		private IEnumerator GeneratePMIPart(PMIPart pmiPart, Transform definitionTransform, PMIElement parentElement)
		{
			// generate all the dimensions scheduled for the part
			CoroutineWithData cd = new CoroutineWithData(this, GeneratePMIDimensionsCoroutine(pmiPart.Dimensions, definitionTransform, pmiPart.Scale));
			// Part dimensions are built with the part's Scale, so their local scale becomes its
			// inverse.
			yield return cd.coroutine;
			Dictionary<int, PMIDimension> pmiDimensionDictionary = (Dictionary<int, PMIDimension>)cd.result;

			//Sorting out the new dimension catagory
			Dictionary<string, PMIElement> tempPMIDimensionGrouping = new Dictionary<string, PMIElement>();
			List<PMIElement> tempPMISymbolGroupings = new List<PMIElement>();
			foreach (KeyValuePair<int, PMIDimension> pmiDimension in pmiDimensionDictionary)
			{
				string curType = pmiDimension.Value.Type;

				if (!tempPMIDimensionGrouping.ContainsKey(curType))
				{
					PMIElement newDimensionEntry = new PMIElement();
					newDimensionEntry.SetPMIElementValues(curType);

					newDimensionEntry.SetParentElement(pmiPart);
					pmiPart.AddChildElement(newDimensionEntry);

					tempPMIDimensionGrouping.Add(curType, newDimensionEntry);
					tempPMISymbolGroupings.Add(newDimensionEntry);
				}

				tempPMIDimensionGrouping[curType].AddChildElement(pmiDimension.Value);
				pmiDimension.Value.SetParentElement(tempPMIDimensionGrouping[curType]);
			}

			pmiPart.PMISymbolGroupings = tempPMISymbolGroupings;

			//Part
			for (int pIndex = 0; pIndex < pmiPart.Parts.Count; pIndex++)
			{
				// Child parts share the definition's transform but record this part as their
				// parent element.
				yield return StartCoroutine(GeneratePMIPart(pmiPart.Parts[pIndex], definitionTransform, pmiPart));
			}

			//View				
			for (int viewIndex = 0; viewIndex < pmiPart.Views.Count; viewIndex++)
			{
				yield return StartCoroutine(GeneratePMIView3D(pmiPart.Views[viewIndex], definitionTransform, pmiPart, pmiDimensionDictionary));
			}

			// A part adds itself to its parent only after its own dimensions, sub-parts and views
			// are in place.
			pmiPart.SetPMIElementValues(pmiPart.Tag);
			pmiPart.SetParentElement(parentElement);
			parentElement.AddChildElement(pmiPart);

			yield return null;
		}

		private IEnumerator GeneratePMIView3D(PMIView pmiView, Transform definitionTransform, PMIElement parentElement, Dictionary<int, PMIDimension> pmiDimensionDictionary)
		{
			List<PMIElement> pmiViewDimensions = new List<PMIElement>();

			for (int dIndex = 0; dIndex < pmiView.ViewDimensions.Count; dIndex++)
			{
				// Only IDs found in the dictionary passed in are attached, so a view picks up
				// dimensions generated at its own level, and unknown IDs are skipped.
				if (pmiDimensionDictionary.ContainsKey(pmiView.ViewDimensions[dIndex].id))
				{
					// The type grouping above has already called SetParentElement for this
					// dimension, so the view's call here is the later one.
					pmiDimensionDictionary[pmiView.ViewDimensions[dIndex].id].SetParentElement(pmiView);
					pmiViewDimensions.Add(pmiDimensionDictionary[pmiView.ViewDimensions[dIndex].id]);
				}
			}

			pmiView.SetPMIElementValues(pmiView.ViewName, null, pmiViewDimensions, parentElement);
			parentElement.AddChildElement(pmiView);
			yield return null;
		}

		private IEnumerator GeneratePMIDimensionsCoroutine(List<PMIDimension> pmiDimensionList, Transform definitionTransform, float scale = 1.0f)
		{
			//define the maximum time in m/s the coroutine will run before yielding
			int thresholdMS = 11;
			int fsolColourMask = 0X000000FF;
			Stopwatch timer = new Stopwatch();
			timer.Start();
			Dictionary<string, List<PMIDimension>> pmiDimensionGroupings = new Dictionary<string, List<PMIDimension>>();
			Dictionary<int, PMIDimension> pmiDimensions = new Dictionary<int, PMIDimension>();
			List<GameObject> dimensions = new List<GameObject>();
			for (int i = 0; i < pmiDimensionList.Count; i++)
			{
				// All dimension objects are instantiated first; dimensions[i] later pairs with
				// pmiDimensionList[i] by index.
				dimensions.Add(Instantiate(_pmiDimension, definitionTransform));
				if (timer.ElapsedMilliseconds > thresholdMS)
				{
					yield return null;
					timer.Restart();
				}
			}

			for (int i = 0; i < pmiDimensionList.Count; i++)
			{
				if (timer.ElapsedMilliseconds > thresholdMS)
				{
					yield return null;
					timer.Restart();
				}

				PMIDimension pmiDimension = pmiDimensionList[i];
				GameObject dimension = dimensions[i];

				string pmiDimensionType = pmiDimension.Type;

				if (!pmiDimensionGroupings.ContainsKey(pmiDimensionType))
				{
					pmiDimensionGroupings.Add(pmiDimensionType, new List<PMIDimension>());
				}

				pmiDimensionGroupings[pmiDimensionType].Add(pmiDimension);

				Transform dimensionTransform = dimension.transform;
				dimensionTransform.localPosition = Vector3.zero;
				dimensionTransform.localRotation = Quaternion.identity;
				// A scale of 2 gives a local scale of 0.5, offsetting the parent scaling.
				dimensionTransform.localScale = Vector3.one / scale;

				MeshRenderer meshRenderer = dimension.GetComponent<MeshRenderer>();
				MeshFilter meshFilter = dimension.GetComponent<MeshFilter>();
				Mesh dimensionMesh = new Mesh();
				// Each dimension gets its own new mesh, assigned before any geometry is set on it.
				meshFilter.sharedMesh = dimensionMesh;
				//vertices for the straight lines
				List<Vector3> vertices = new List<Vector3>();
				List<Vector3> normals = new List<Vector3>();
				List<Color> colours = new List<Color>();

				//indices for the straight lines
				List<List<int>> indices = new List<List<int>>();
				int indicesIndex = 0;
				List<int> dimensionIndices = new List<int>();
				Vector3 upVector = Vector3.up;
				int index = 0;
				// Each line adds two vertices sharing one colour and an up normal, plus two
				// sequential indices; three lines give vertices 0 to 5 with index pairs (0,1),
				// (2,3) and (4,5).
				for (int l = 0; l < pmiDimension.DimensionLines.Count; l++)
				{
					Vector3 startPos = new Vector3
						(
						pmiDimension.DimensionLines[l].StartPos[0],
						pmiDimension.DimensionLines[l].StartPos[1],
						pmiDimension.DimensionLines[l].StartPos[2]
						);

					Vector3 endPos = new Vector3
					(
						pmiDimension.DimensionLines[l].EndPos[0],
						pmiDimension.DimensionLines[l].EndPos[1],
						pmiDimension.DimensionLines[l].EndPos[2]
					);

					Color col = new Color
						(
							pmiDimension.DimensionLines[l].ColR / 255f,
							pmiDimension.DimensionLines[l].ColG / 255f,
							pmiDimension.DimensionLines[l].ColB / 255f
						);

					vertices.Add(startPos);
					vertices.Add(endPos);
					normals.Add(upVector);
					normals.Add(upVector);
					colours.Add(col);
					colours.Add(col);
					dimensionIndices.Add(index++);
					dimensionIndices.Add(index++);
					if (timer.ElapsedMilliseconds > thresholdMS)
					{
						yield return null;
						timer.Restart();
					}
				}

				// The line indices are always the first submesh, even when there are no lines, so
				// indices holds at least one list.
				indices.Add(dimensionIndices);

				if (timer.ElapsedMilliseconds > thresholdMS)
				{
					yield return null;
					timer.Restart();
				}

				//adding in solids geometry
				//collect vertices
				if (pmiDimension.Fsols != null && pmiDimension.Fsols.Count > 0)

				{
					for (index = 0; index < pmiDimension.Fsols.Count; index++)
					{
						// The offset is one less than the vertex count before this solid's
						// vertices are added; with 10 vertices present, the offset is 9, so face
						// index 1 maps to vertex 10, this solid's first vertex.
						var offset = vertices.Count - 1;
						//Setting each list of indices into using the same vertices list
						List<int> fsolIndices = new List<int>();
						int tempIndicesIndex = indicesIndex++;

						//extract colour
						int packedColour = pmiDimension.Fsols[index].Colour;
						// The packed colour stores blue in the lowest byte, green in the next and
						// red in the third; 0x00FF8000 gives R 255, G 128 and B 0.
						int B = (packedColour & fsolColourMask);
						int packedRedGreen = packedColour >> 8; //shift one byte over
						int G = (packedRedGreen & fsolColourMask);
						int packedRed = packedRedGreen >> 8; //shift another byte over
						int R = packedRed & fsolColourMask;
						Color fsolColour = new Color(R / 255.0f, G / 255.0f, B / 255.0f);

						//extracting the coordinates from the XML                            
						var fsolVertices = pmiDimension.Fsols[index].Vertices;
						var fsolNormals = pmiDimension.Fsols[index].Normals;
						var fsolFaces = pmiDimension.Fsols[index].Faces;

						//adding in the vertices and fsol colours
						for (int vIndex = 0; vIndex < fsolVertices.Count; vIndex++)
						{
							vertices.Add(new Vector3(fsolVertices[vIndex].X, fsolVertices[vIndex].Y, fsolVertices[vIndex].Z));
							colours.Add(fsolColour);
						}

						//adding in the normals from the XML
						for (int nIndex = 0; nIndex < fsolNormals.Count; nIndex++)
						{
							normals.Add(new Vector3(fsolNormals[nIndex].X, fsolNormals[nIndex].Y, fsolNormals[nIndex].Z));
						}


						for (int fIndex = 0; fIndex < fsolFaces.Count; fIndex++)
						{
							var P1 = fsolFaces[fIndex].P1 + offset;
							var P2 = fsolFaces[fIndex].P2 + offset;
							var P3 = fsolFaces[fIndex].P3 + offset;
							fsolIndices.Add(P1);
							fsolIndices.Add(P2);
							fsolIndices.Add(P3);
						}

						indices.Add(fsolIndices);
						if (timer.ElapsedMilliseconds > thresholdMS)
						{
							yield return null;
							timer.Restart();
						}
					}
				}

				// There is one submesh for the lines plus one per solid.
				dimensionMesh.subMeshCount = indices.Count;

				if (indices.Count > 1)
				{
					// The renderer's existing shared materials fill the first slots, and each
					// remaining submesh gets a fresh instance of the solid material.
					Material[] materials = new Material[indices.Count];
					Material[] originalMaterials = meshRenderer.sharedMaterials;

					for (int material = 0; material < originalMaterials.Length; material++)
					{
						materials[material] = originalMaterials[material];
					}

					for (int material = originalMaterials.Length; material < indices.Count; material++)
					{
						materials[material] = Instantiate(_fsolMaterial);
					}
					meshRenderer.sharedMaterials = materials;
				}
				dimensionMesh.SetVertices(vertices);
				dimensionMesh.SetNormals(normals);
				dimensionMesh.SetColors(colours);

				for (int ind = 0; ind < indices.Count; ind++)
				{
					// Submesh 0 is drawn as lines and every later submesh as triangles.
					dimensionMesh.SetIndices(indices[ind].ToArray(), ind == 0 ? MeshTopology.Lines : MeshTopology.Triangles, ind);
				}

				pmiDimensionList[i].SetPMIElementValues(pmiDimension.Tag, dimension);
				// Dictionary.Add throws if two dimensions share an ID.
				pmiDimensions.Add(pmiDimension.ID, pmiDimensionList[i]);
				// Dimensions are left inactive once built.
				dimension.SetActive(false);
			}


			// This final yield is the value CoroutineWithData leaves in result for the callers
			// above.
			yield return pmiDimensions;
		}

	}
}
