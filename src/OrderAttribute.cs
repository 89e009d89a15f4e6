namespace Solrivik;


/// <summary>
/// Gives an enum field a display position independent of its numeric value. Only one Order is
/// allowed per field.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class OrderAttribute : Attribute
{
    public int Value { get; set; }
}
