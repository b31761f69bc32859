/*
 * Keeps the typed text and a caret index, and mirrors the text into a UI Text, showing one
 * asterisk per character in password mode. Each edit updates _text, rewrites the display, moves
 * the caret, repopulates the Text's cached TextGenerator and then calls UpdateCursor. UpdateCursor
 * places the TextCursor from the generator's glyph positions, either at once or through a single
 * coroutine that waits for a nonzero panel width. Awake must run before any edit, because it
 * captures the generator and settings.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Keyboard
{
    public class InputPanelViewModel : MonoBehaviour
    {
        [SerializeField]
        Text textComponent;

        [SerializeField]
        TextCursor cursor;

        [SerializeField] 
        private bool delayedCursorUpdate;
        
        /// <summary>
        /// Holds the real characters. The displayed string always has the same length, so caret
        /// indices and length checks line up with either string.
        /// </summary>
        string _text = string.Empty;

        TextGenerator _textGen;

        TextGenerationSettings _settings;

        float  _inputWidth;

        /// <summary>
        /// Ranges from 0 to the text length. It is both the insertion index and the glyph index
        /// used to place the cursor.
        /// </summary>
        int    _caretPosition;

        /// <summary>
        /// Allows only one DelayedCursorPosition coroutine to run at a time.
        /// </summary>
        bool   _isRunningDelayed = false;

        public string Text
        {
            get { return _text; }
        }
    
        public bool IsPasswordMode { get; set; }
    
        public void SetText( string text )
        {
            _text = text;
            textComponent.text = IsPasswordMode ? new string( '*', _text.Length ) : _text;
        
            if( !string.IsNullOrEmpty( text ))
            {
                _caretPosition = text.Length;
                // An empty text leaves the generator unpopulated, which is harmless because a
                // caret at 0 never reads glyph data.
                _textGen.Populate( textComponent.text, _settings );
            }
            else
            {
                _caretPosition = 0;
            }

            UpdateCursor();
        }

        public void Insert( char key )
        {
            // For example, with "ab" and the caret at 1, Insert('x') gives "axb" and the caret
            // moves to 2.
            _text = _text.Insert( _caretPosition, key.ToString());
        
            textComponent.text = IsPasswordMode ? new string( '*', _text.Length ) : _text;
        
            _caretPosition++;
        
            _textGen.Populate( textComponent.text, _settings );
            UpdateCursor();
        }

        public void Insert( string text )
        {
            _text = _text.Insert( _caretPosition, text );

            textComponent.text = IsPasswordMode ? new string( '*', _text.Length ) : _text;

            _caretPosition += text.Length;

            _textGen.Populate( textComponent.text, _settings);
            UpdateCursor();
        }

        public void Backspace()
        {
            // At caret 0 this gives -1, so Backspace does nothing.
            var position = _caretPosition - 1;
        
            if( position >= 0 )
            {
                _text = _text.Remove( position, 1 );
            
                textComponent.text = IsPasswordMode ? new string( '*', _text.Length ) : _text;
            
                _caretPosition--;
            
                _textGen.Populate( textComponent.text, _settings );
                UpdateCursor();
            }
        }

        public void Delete()
        {
            // Removes the character after the caret. The caret keeps its index, since the next
            // character shifts into that slot.
            if( textComponent.text.Length > _caretPosition )
            {
                _text = _text.Remove( _caretPosition, 1 );
            
                textComponent.text = IsPasswordMode ? new string( '*', _text.Length ) : _text;
            }
        }

        public void MoveLeft()
        {
            if( _caretPosition > 0 )
            {
                _caretPosition--;
                UpdateCursor();
            }
        }

        public void MoveRight()
        {
            if( _caretPosition < textComponent.text.Length )
            {
                _caretPosition++;
                UpdateCursor();
            }
        }

        public void MoveTextStart()
        {
            if( _caretPosition != 0 )
            {
                _caretPosition = 0;
                UpdateCursor();
            }
        }

        public void MoveTextEnd()
        {
            if( _caretPosition < textComponent.text.Length )
            {
                _caretPosition = textComponent.text.Length;
                UpdateCursor();
            }
        }
    
        void UpdateCursor()
        {
            if( _inputWidth == 0 )
            {
                // Measures the width lazily with a 5-unit inset. It stays 0 if layout has not yet
                // sized the panel.
                _inputWidth = ((RectTransform) transform).rect.width - 5;
            }
        
            // A zero width would make the ratio below infinite, so placement is deferred to the
            // coroutine.
            if( delayedCursorUpdate || _inputWidth == 0 )
            {
                if( !_isRunningDelayed )
                {
                    _isRunningDelayed = true;
                    StartCoroutine( DelayedCursorPosition());
                }
            }
            else
            {
                // Starts 5 units in, matching the inset subtracted from the width.
                float position = 5;
        
                if( _caretPosition > 0 )
                {
                    // Scales the generator's layout width to the panel. For example, extents of
                    // 400 over a width of 200 give a ratio of 2, so a 60-unit glyph offset becomes
                    // 30.
                    var ratio = _textGen.rectExtents.width / _inputWidth;
                
                    if( _caretPosition < _textGen.characterCount )
                    {
                        // A caret before a character sits at that glyph's left edge, measured from
                        // the first glyph.
                        position += ( _textGen.characters[ _caretPosition ].cursorPos.x - _textGen.characters[ 0 ].cursorPos.x ) / ratio;
                    }
                    else if( _caretPosition == _textGen.characterCount )
                    {
                        // A caret after the last character sits at that glyph's right edge, which
                        // is its cursorPos plus charWidth.
                        position += ( _textGen.characters[ _caretPosition - 1 ].cursorPos.x - _textGen.characters[ 0 ].cursorPos.x + _textGen.characters[ _caretPosition - 1 ].charWidth ) / ratio;
                    }
                }

                cursor.SetPosition( position );
            }
        }

        IEnumerator DelayedCursorPosition()
        {
            try
            {
                // Always yields at least one frame, so layout can settle before any measurement.
                yield return null;

                // Was getting 0 value on first pass in editor. This is the best thing so far to ensure we don't get a 0 size text container
                while( _inputWidth == 0 )
                {
                    yield return null;
                }

                float position = 4;
        
                if( _caretPosition > 0 )
                {
                    var ratio = _textGen.rectExtents.width / _inputWidth;
                
                    if( _caretPosition < _textGen.characterCount )
                    {
                        position += ( _textGen.characters[ _caretPosition ].cursorPos.x - _textGen.characters[ 0 ].cursorPos.x ) / ratio;
                    }
                    else if( _caretPosition == _textGen.characterCount )
                    {
                        position += ( _textGen.characters[ _caretPosition - 1 ].cursorPos.x - _textGen.characters[ 0 ].cursorPos.x + _textGen.characters[ _caretPosition - 1 ].charWidth ) / ratio;
                    }
                }

                cursor.SetPosition( position );
            }
            finally
            {
                // Clears the flag when the coroutine ends or throws, so a later UpdateCursor can
                // start a new one.
                _isRunningDelayed = false;    
            }
        }
    
        #region UNITY LIFECYCLE

        void Awake()
        {
            // Settings are captured once at the Text's size in Awake and are reused for every
            // Populate call.
            _textGen = textComponent.cachedTextGenerator;
            _settings = textComponent.GetGenerationSettings( textComponent.rectTransform.rect.size );
        }

        void Start()
        {
            // Measures the width again in Start, after Awake, when the RectTransform may have its
            // layout size.
            _inputWidth = ((RectTransform) transform).rect.width - 5;
        }

        #endregion
    }
}
