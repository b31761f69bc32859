/*
 * Keeps a name-keyed set of user-made materials, stores it in an XML file and shows it one page at
 * a time across a fixed list of entry slots. Awake links every slot back to this component, reads
 * the store path and loads the file. Each add, rename or delete changes the dictionary, rewrites
 * the whole file and redraws the current page. An entry's options button opens a panel, and the
 * material chosen there can be renamed, deleted or handed to MaterialCreationBehaviour for
 * editing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;

namespace Solrelia.SwapMaterial
{
    public class CustomMaterialsBehaviour : MonoBehaviour
    {
        private const string MATERIAL_STORE_FILENAME = "LocalMaterialStore.xml";

        [SerializeField]
        private CT_Swap.SwapMaterialsViewModel _swapMaterialsViewModel;

        [Header("UI Elements")]
        [SerializeField]
        private TextMeshProUGUI _noMaterialsText;
        [SerializeField]
        private TextMeshProUGUI _pageText;
        [SerializeField]
        private ButtonBehaviour _previousPageButton;
        [SerializeField]
        private ButtonBehaviour _nextPageButton;

        [Header("Blank Materials")]
        [SerializeField]
        private Material _blankOpaqueMaterial;
        [SerializeField]
        private Material _blankTransparentMaterial;

        [Header("Material Slots")]
        [SerializeField]
        private List<CustomMaterialEntryButton> _materialEntries;

        [Header("Custom Options")]
        [SerializeField]
        private Transform _customOptionsPanel;
        [SerializeField]
        private TMP_InputField _renameField;
        [SerializeField]
        private GameObject _confirmRenameButton;

        [Header("Material Creation Behaviour")]
        [SerializeField]
        private MaterialCreationBehaviour _materialCreationBehaviour;

        /// <summary>
        /// Keyed by material name, so two entries can't share a name; the order in which the
        /// dictionary lists its keys decides which page and slot each material lands in.
        /// </summary>
        private Dictionary<string, Material> _materialList = new Dictionary<string, Material>();

        private string _materialStoreFullPath;

        /// <summary>
        /// Equals the number of entry slots, set in Awake; one page fills every slot.
        /// </summary>
        private int _itemsPerPage;
        private int _currentPageIndex;
        private int _customMaterialsCount;
        private int _numberOfPages;
        
        /// <summary>
        /// Set by OpenCustomOptionsPanel and read by rename, edit and delete, so the panel must
        /// have been opened before any of them runs.
        /// </summary>
        private Material _customOptionsSelectedMaterial;

        /// <summary>
        /// Adds the name of the custom material and the unity material that was created to the dictionary
        /// </summary>
        /// <param name="materialName">The name of the custom material</param>
        /// <param name="material">The unity material that was created</param>
        public bool AddCustomMaterial(string materialName, Material material)
        {
            //We can either add a material with no name, or a material, that already has a dictionary entry associated
            bool materialOverwritten = false;
            // A null name makes the dictionary throw. A name already present replaces the stored
            // material and makes the method return true, which SaveMaterial uses to choose its
            // message.
            if (_materialList.ContainsKey(materialName))
            {
                Debug.LogWarningFormat("Material name {0} already present within dictionary, overwriting existing", materialName);

                //If this material is overwriting one that's currently selected in the paintbrush we need to re-select it and apply it to the paintbrush
                bool materialOverwrittenWasSelected = false;
                if (_swapMaterialsViewModel.GetCurrentPaintbrushMaterial != null)
                {
                    materialOverwrittenWasSelected = materialName == _swapMaterialsViewModel.GetCurrentPaintbrushMaterial.name;
                }

                _materialList[materialName] = material;
                materialOverwritten = true;

                if (materialOverwrittenWasSelected)
                {
                    _swapMaterialsViewModel.SelectMaterial(material);
                }
            }
            else
            {
                _materialList.Add(materialName, material);
            }

            // On both paths the file is rewritten and the current page redrawn, so a new material
            // appears at once if it falls on the page being viewed.
            SaveCustomMaterials();
            ShowPage(_currentPageIndex);
            return materialOverwritten;
        }

        public void OpenCustomOptionsPanel(Material customMaterial, Transform menuSpawnPosition)
        {
            _customOptionsSelectedMaterial = customMaterial;
            // The panel moves to the slot's spawn point, so it appears beside the entry that
            // opened it.
            _customOptionsPanel.position = menuSpawnPosition.position;
            _customOptionsPanel.gameObject.SetActive(true);
        }

        public void HideCustomMaterialPanel()
        {
            _customOptionsPanel.gameObject.SetActive(false);
            _confirmRenameButton.SetActive(false);
            _renameField.text = string.Empty;
        }

        public void SaveCustomMaterial()
        {

        }

        public void RenameCustomMaterial()
        {
            // Only zero-width spaces (U+200B) are trimmed from the ends; ordinary whitespace stays
            // part of the name.
            string newName = _renameField.text.Trim('\u200B');
            // The old key is removed first so AddCustomMaterial treats the new name as fresh. If
            // the new name matches another entry, that entry is replaced and an overwrite is
            // logged.
            _materialList.Remove(_customOptionsSelectedMaterial.name);
            _customOptionsSelectedMaterial.name = newName;
            AddCustomMaterial(newName, _customOptionsSelectedMaterial);
            HideCustomMaterialPanel();
        }

        public void EditCustomMaterial()
        {
            _swapMaterialsViewModel.ChangeCustomMenu(1);
            HideCustomMaterialPanel();       

            // MaterialCreationBehaviour edits a copy, so the stored material only changes if the
            // edit is saved under a name again.
            _materialCreationBehaviour.EditCustomMaterial(_customOptionsSelectedMaterial);
        }

        public void DeleteCustomMaterial()
        {
            // Removal goes by the material's current name; ShowPage then steps back a page if this
            // emptied the page being viewed.
            _materialList.Remove(_customOptionsSelectedMaterial.name);
            SaveCustomMaterials();
            ShowPage(_currentPageIndex);
            HideCustomMaterialPanel();
        }

        public void NextPage()
        {
            HideCustomMaterialPanel();
            // There is no bounds check here; UpdatePageUIElements turns off the buttons on the
            // first and last pages.
            ShowPage(_currentPageIndex + 1);
        }

        public void PreviousPage()
        {
            HideCustomMaterialPanel();
            ShowPage(_currentPageIndex - 1);
        }

        private void LoadCustomMaterials()
        {
            // With no store file the list is simply emptied. A read or XML error is not caught
            // here and leaves the dictionary as it was.
            if (File.Exists(_materialStoreFullPath))
            {
                CustomMaterialDefinition materialDefinitions = new CustomMaterialDefinition();
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(CustomMaterialDefinition));

                using (Stream stream = new FileStream(_materialStoreFullPath, FileMode.Open))
                {
                    materialDefinitions = (CustomMaterialDefinition)xmlSerializer.Deserialize(stream);
                }

                foreach (CustomMaterial materialDefinition in materialDefinitions.Materials)
                {
                    Material material = null;
                    // Only an alpha of exactly 1 gets the opaque template; 0.99 or any other value
                    // gets the transparent one, the same test MaterialCreationBehaviour uses for
                    // its preview.
                    if (materialDefinition.MaterialProperties.Alpha == 1)
                    {
                        material = new Material(_blankOpaqueMaterial);
                    }
                    else
                    {
                        material = new Material(_blankTransparentMaterial);
                    }

                    Color colour = new Color();
                    colour.r = materialDefinition.MaterialProperties.Red;
                    colour.g = materialDefinition.MaterialProperties.Green;
                    colour.b = materialDefinition.MaterialProperties.Blue;
                    colour.a = materialDefinition.MaterialProperties.Alpha;

                    material.color = colour;

                    // Smoothness is written to whichever of _Glossiness or _Smoothness the
                    // template's shader has, and to both if it has both.
                    material.SetFloat("_Metallic", materialDefinition.MaterialProperties.Metallic);
                    if(material.HasFloat("_Glossiness"))
                    {
                        material.SetFloat("_Glossiness", materialDefinition.MaterialProperties.Smoothness);
                    }
                    if (material.HasFloat("_Smoothness"))
                    {
                        material.SetFloat("_Smoothness", materialDefinition.MaterialProperties.Smoothness);
                    }
                    material.name = materialDefinition.MaterialName;

                    // If a name appears twice in the file, the last definition read wins.
                    if (_materialList.ContainsKey(material.name))
                    {
                        _materialList[material.name] = material;
                    }
                    else
                    {
                        _materialList.Add(material.name, material);
                    }
                }
            }
            else
            {
                _materialList.Clear();
            }

            _customMaterialsCount = _materialList.Count;
            // After every load the view starts on the first page.
            ShowPage(0);
        }

        private void SaveCustomMaterials()
        {
            // Every save writes the whole dictionary and replaces the file; an empty dictionary
            // leaves only the CustomMaterials root element.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;
            using (XmlWriter writer = XmlWriter.Create(_materialStoreFullPath, settings))
            {
                writer.WriteStartElement("CustomMaterials");
                foreach (KeyValuePair<string, Material> materialKeyValue in _materialList)
                {
                    writer.WriteStartElement("Material");
                    writer.WriteAttributeString("Name", materialKeyValue.Key);
                    writer.WriteStartElement("Colour");
                    Color colour = materialKeyValue.Value.color;
                    // Invariant culture means a value such as 0.5 is written as 0.5, not 0,5,
                    // under locales that use a decimal comma.
                    writer.WriteAttributeString("Red", colour.r.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Green", colour.g.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Blue", colour.b.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Alpha", colour.a.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Metallic", materialKeyValue.Value.GetFloat("_Metallic").ToString(CultureInfo.InvariantCulture));
                    // Smoothness is read back from _Glossiness, or from _Smoothness on a shader
                    // that uses that name instead.
                    writer.WriteAttributeString("Smoothness", materialKeyValue.Value.GetFloat(materialKeyValue.Value.HasProperty("_Glossiness") ? "_Glossiness" : "_Smoothness").ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Close();
            }
        }
        /// <summary>
        /// Slot i gets the material at position index * _itemsPerPage + i in the key list, and
        /// slots past the end are hidden. With 7 materials and 3 slots there are 3 pages, and page
        /// 2 shows the seventh material in slot 0 with slots 1 and 2 hidden.
        /// </summary>
        private void ShowPage(int index)
        {
            List<string> keys = new List<string>(_materialList.Keys);
            int keyCount = keys.Count;
            // Zero materials gives zero pages, which UpdatePageUIElements displays as a total of
            // 1.
            _numberOfPages = Mathf.CeilToInt((float)keyCount / _itemsPerPage);

            bool hasMaterialsToShow = false;
            int slotIndex = 0;
            for (int keyIndex = index * _itemsPerPage; keyIndex < (index * _itemsPerPage) + _itemsPerPage; keyIndex++)
            {
                if(keyIndex >= keyCount)
                {
                    _materialEntries[slotIndex].SetVisualsActive(false);
                }
                else
                {
                    _materialEntries[slotIndex].MeshRenderer.material = _materialList[keys[keyIndex]];
                    _materialEntries[slotIndex].SetVisualsActive(true);
                    hasMaterialsToShow = true;
                    _materialEntries[slotIndex].AdditionalOptions.SetActive(true);
                }
                slotIndex++;
            }
            _currentPageIndex = index;
            //If the previous page had materials and we remove a custom material from this empty page, we want to move back to the last page with materials
            if (_currentPageIndex > 0 && hasMaterialsToShow == false)
            {
                // PreviousPage hides the options panel and calls ShowPage again, which repeats
                // until it reaches a page with materials or page 0. For example, with 3 slots and
                // 4 materials, deleting the only material on page 1 leaves 3 materials, so the
                // view returns to page 0.
                PreviousPage();
            }
            else
            {
                // The no-materials text can only appear on page 0, because an empty later page
                // never reaches this branch.
                _noMaterialsText.gameObject.SetActive(!hasMaterialsToShow);

                UpdatePageUIElements();
            }
        }

        private void UpdatePageUIElements()
        {
            _previousPageButton.interactable = _currentPageIndex > 0;
            // With one page or none, the next button is disabled. The page text reads current /
            // total and never shows a total below 1.
            _nextPageButton.interactable = _currentPageIndex < _numberOfPages - 1;

            string pageCount = (_numberOfPages < 1) ? "1" : _numberOfPages.ToString();
            _pageText.text = string.Format("{0} / {1}", (_currentPageIndex + 1), pageCount);
        }

        private void Awake()
        {
            // LoadCustomMaterials runs here in Awake, so it builds from the serialized blank
            // materials; Start replaces those fields with SwapMaterialManager template copies only
            // afterwards.
            _materialStoreFullPath = Managers.Get<FileCacheManager>().CustomMaterialsFileFullPath;

            // Page size follows the slot list. Each slot is linked here so its options button can
            // call back into this component.
            _itemsPerPage = _materialEntries.Count;
            foreach (CustomMaterialEntryButton button in _materialEntries)
            {
                button.LinkCustomMaterialsManager(this);
            }

            LoadCustomMaterials();
        }

        private void Start()
        {
            _blankOpaqueMaterial = new Material(SwapMaterialManager.Instance.GetOpaqueMaterial);
            _blankTransparentMaterial = new Material(SwapMaterialManager.Instance.GetTransparentMaterial);
        }

        private struct MaterialOwnershipStruct
        {
            private Material Material;
            private string Owner;
        }
    }
}
