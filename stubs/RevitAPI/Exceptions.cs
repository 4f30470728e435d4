// Stand-in for Revit's API (Autodesk.Revit.Exceptions), not Revit itself.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.Exception
{
    public ApplicationException(string message) : base(message) { }
}

public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message) { }
}

public class ArgumentException : ApplicationException
{
    public ArgumentException(string message) : base(message) { }
}

public class ArgumentOutOfRangeException : ArgumentException
{
    public ArgumentOutOfRangeException(string message) : base(message) { }
}

/// <summary>The user cancelled an operation, pressing ESC while picking, say.</summary>
public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException(string message) : base(message) { }
}
