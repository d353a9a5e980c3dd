/*
 * AutoMapper profile whose constructor registers no mappings.
 */
using AutoMapper;

namespace obnora.Utils.Helper
{
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
        }
    }
}
