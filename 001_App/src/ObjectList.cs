using System.Collections.Generic;

/// <summary>The arguments handed to a registered command handler.</summary>
internal sealed class ObjectList : List<object>
{
}

/// <summary>A command handler of CommandRegistry.</summary>
internal delegate object ResultHandler(ObjectList arguments, object state);
