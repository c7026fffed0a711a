namespace Orquesta.Classes
{
    public class ResponseObject
    {
        public string operacion { get; set; }
        public bool isAuth { get; set; }
        public string? token { get; set; }
        public object data { get; set; }
    }

    public class ErrorResult
    {
        public string titulo { get; set; }
        public string mensaje { get; set; }
        public string template { get; set; }
    }

    /// <summary>
    /// The error that a service behind the gateway answers for a primitive, in place of {"value": ...}.
    /// </summary>
    public class ErrorResultPrimitiva : ErrorResult
    {
    }

    public class MaxFechaResponse
    {
        public object value { get; set; }
    }
}
