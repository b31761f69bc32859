/*
 * Two property attributes that carry a divisor, and for the second also a minimum and a maximum,
 * as data for whatever drawer or validator reads them.
 */
namespace Solrelia.Editor.PropertyAttributes
{
    public class MultipleOf : UnityEngine.PropertyAttribute
    {
        public float Divisor;

        public MultipleOf(float divisor)
        {
            Divisor = divisor;
        }
    }
    
    public class MultipleOfWithinRange : UnityEngine.PropertyAttribute
    {
        public float Divisor;
        public float MinValue;
        public float MaxValue;

        public MultipleOfWithinRange(float divisor, float minValue, float maxValue)
        {
            Divisor = divisor;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
