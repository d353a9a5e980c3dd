/*
 * Holds one uploaded file from a form post, bound to the Upload property.
 */
namespace obnora.DTO
{
    public class EditorImageUploadRequest
    {
        public IFormFile Upload { get; set; }   
    }
}
