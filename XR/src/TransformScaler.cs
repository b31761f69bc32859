/*
 * Scales one transform at a time, either uniformly or along a single axis. Both the mouse scroll
 * wheel and a UI slider can drive it, and each result is clamped to between 0.4 and 3 per axis.
 * SetScalingModeOn starts a coroutine that watches the scroll wheel and mutes the gesture
 * manager's scroll handling until the mode is turned off. Slider edits only count between
 * BeginSliderMovement and EndSliderMovement. The scale captured when a drag begins is the base for
 * every slider step.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

public class TransformScaler : MonoBehaviour
{
	public enum ScalingMode
	{
		Off,
		Locked,
		ScaleX,
		ScaleY,
		ScaleZ
	};
    public ScalingMode CurrentMode { get; private set; }

	public bool ScalingModeOn { 
		get {
			return CurrentMode != ScalingMode.Off;
		}
	}

	[SerializeField]
	private Slider _slider;
	private Coroutine _monitorScalingRoutine;
	[SerializeField]
	private float _multiplySliderBy = 1;
	[SerializeField]
	private float _minimumScale = 0.4f;
	[SerializeField]
	private float _maximumScale = 4;
    private float _sliderValue;

    public static TransformScaler Instance { get; private set;}

	bool _scalingModeOn = false;
	bool _pointerGripDown = false;
	bool _menuGripDown = false;
    bool _isSliderScaling = false;
    Transform _transformToScale = null;
    private Vector3 _initialScale = Vector3.one;

    public void SetScalingModeOn(ScalingMode mode, Transform transformToScale)
    {
        // StopCoroutine skips the coroutine's own clean-up, so that clean-up is repeated here
        // before the new mode starts.
        if(_scalingModeOn)
        {
            StopCoroutine(_monitorScalingRoutine);
            BaseGestureManager.Instance.MuteScrollWheelMovement = false;
            _transformToScale = null;
            CurrentMode = ScalingMode.Off;
        }
        if(mode == ScalingMode.Off)
        {
            SetScalingModeOff();
        }
        else
        {
            if (mode == ScalingMode.Locked)
            {
                // The slider starts at the mean of the three axes in locked mode, or at the chosen
                // axis's value in the other modes.
                _slider.SetValueWithoutNotify(GetAverageScale(transformToScale));
            }
            else if (mode == ScalingMode.ScaleX)
            {
                _slider.SetValueWithoutNotify(transformToScale.localScale.x);
            }
            else if (mode == ScalingMode.ScaleY)
            {
                _slider.SetValueWithoutNotify(transformToScale.localScale.y);
            }
            else if (mode == ScalingMode.ScaleZ)
            {
                _slider.SetValueWithoutNotify(transformToScale.localScale.z);
            }
            _sliderValue = _slider.value;
            CurrentMode = mode;
            _scalingModeOn = true;
            _monitorScalingRoutine = StartCoroutine(MonitorScaling(transformToScale, mode));
            
        }
    }
    
	public void SetScalingModeOff()
	{
        // The monitoring coroutine stops on its next loop check and then restores the scroll wheel
        // and clears the target.
        _scalingModeOn = false;
        CurrentMode = ScalingMode.Off;
    }

    public void ScaleViaSlider(float value)
    {
        // Outside a drag, any change to the value is pushed back to the last accepted value.
        if(!_isSliderScaling)
        {
            // block slider from changing itself like this
            _slider.value = _sliderValue;
            return;
        }
        if(_transformToScale)
		{
            Vector3 newScale = _transformToScale.localScale;
            switch (CurrentMode)
            {
                case ScalingMode.Locked:
                    // get the sum of all the scales
                    float tempValue = _initialScale.x + _initialScale.y + _initialScale.z;
                    // calculate percentage values
                    float xPercent = _initialScale.x / tempValue;
                    float yPercent = _initialScale.y / tempValue;
                    float zPercent = _initialScale.z / tempValue;
                    // generate scale vector based on percentages and scale
                    newScale = new Vector3(value * xPercent, value * yPercent, value * zPercent) * 3;
                    break;
                case ScalingMode.ScaleX:
                    newScale = new Vector3(value, _initialScale.y, _initialScale.z);
                    break;
                case ScalingMode.ScaleY:
                    newScale = new Vector3(_initialScale.x, value, _initialScale.z);
                    break;
                case ScalingMode.ScaleZ:
                    newScale = new Vector3(_initialScale.x, _initialScale.y, value);
                    break;
            }
            // clamp the scale between the min and max values
            newScale = new Vector3(Mathf.Clamp(newScale.x, 0.4f, 3f), Mathf.Clamp(newScale.y, 0.4f, 3f), Mathf.Clamp(newScale.z, 0.4f, 3f));
            _transformToScale.localScale = newScale;
            _sliderValue = value;
        }
    }

    // called by the slider
    public void BeginSliderMovement()
    {
        // This captures the base scale for every step of the drag. It needs a target, so it is
        // only valid while a scaling mode is on.
        _initialScale = _transformToScale.localScale;
        _isSliderScaling = true;
    }

    // called by the slider
    public void EndSliderMovement()
    {
        _isSliderScaling = false;
        _sliderValue = _slider.value;
    }

	float GetAverageScale(Transform transform)
	{
		return (transform.localScale.x + transform.localScale.y + transform.localScale.z) / 3;
	}

	IEnumerator MonitorScaling(Transform transformToScale, ScalingMode mode, System.Action onScaleEnd = null)
	{
        _transformToScale = transformToScale;
		BaseGestureManager.Instance.MuteScrollWheelMovement = true;
		// The body runs at least once. While the scroll wheel moves, the inner loop applies a
		// factor each frame, and the outer loop idles one frame at a time until _scalingModeOn is
		// false.
		do
		{
            Vector3 currentScale = transformToScale.localScale;
			float multiplier = 1;
			while (Input.mouseScrollDelta.y > 0 || Input.mouseScrollDelta.y < 0)
			{
				// detect scroll scale up or down
				if (Input.mouseScrollDelta.y > 0)
				{
					// Both branches equal 1 + 0.1 × delta. A delta of 1 gives 1.1 and a delta of
					// -1 gives 0.9.
					multiplier = 1 + (Input.mouseScrollDelta.y * .1f);
				}
				else
				{
					multiplier = 1 - (Input.mouseScrollDelta.y * -.1f);
				}
                
                Vector3 initialScale = transformToScale.localScale;

                switch (CurrentMode)
				{ 
					case (ScalingMode.Locked):
                        // get the sum of all the scales
                        float tempValue = _initialScale.x + _initialScale.y + _initialScale.z;
                        // calculate percentage values
                        float xPercent = _initialScale.x / tempValue;
                        float yPercent = _initialScale.y / tempValue;
                        float zPercent = _initialScale.z / tempValue;

                        // Locked mode multiplies all three axes by the same factor, so their
                        // proportions hold until one of them hits the clamp.
                        currentScale = initialScale * multiplier;
                        break;
					case (ScalingMode.ScaleX):
                        currentScale = new Vector3(initialScale.x * multiplier, initialScale.y, initialScale.z);
                        break;
					case (ScalingMode.ScaleY):
                        currentScale = new Vector3(initialScale.x, initialScale.y * multiplier, initialScale.z);
                        break;
					case (ScalingMode.ScaleZ):
                        currentScale = new Vector3(initialScale.x, initialScale.y, initialScale.z * multiplier);
                        break;
				}
                currentScale = new Vector3(Mathf.Clamp(currentScale.x, 0.4f, 3f), Mathf.Clamp(currentScale.y, 0.4f, 3f), Mathf.Clamp(currentScale.z, 0.4f, 3f));

                transformToScale.localScale = currentScale;

				yield return null;
			}
			yield return null;
		}
		while (_scalingModeOn);
        BaseGestureManager.Instance.MuteScrollWheelMovement = false;
        _transformToScale = null;
	}

	private void ScaleModel(Transform transformToScale, ScalingMode mode)
	{
        transformToScale.localScale = Vector3.zero;
	}

	private void Awake()
	{
		Instance = this;
	}

	private void Start()
	{
		// Scaling starts off, and the slider's starting value becomes the value that the slider is
		// reverted to.
		SetScalingModeOff();
        _sliderValue = _slider.value;
	}
}
