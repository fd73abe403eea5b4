/*
 * One argument of a Request, carrying a type name and a value.
 */
namespace CyvaBex
{
    public class Parameter
    {
        public string Type;
        public object Value;
    }
}
