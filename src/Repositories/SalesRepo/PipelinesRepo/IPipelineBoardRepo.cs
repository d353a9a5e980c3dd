/*
 * Declares listing boards and reading, updating or deleting one board by id, each returning
 * ResponseType.
 */
using obnora.DTO.Sales.PipelineDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IPipelineBoardRepo
    {
        Task<ResponseType> GetPipelineBoards(Guid id);
        Task<ResponseType> GetBoardAsync(Guid id);
        Task<ResponseType> DeleteBoard(Guid id);
        Task<ResponseType> UpdateBoard(Guid id, PipelineBoardUpdateDto pipelineBoardUpdateDto);
    }
}
