// Board request/response DTOs that PipelineController, IPipelineRepo and PipelineRepo name; written from their callers.
namespace obnora.DTO.Sales.PipelineDto.BoardsDto.Request
{
    public class BoardPosition
    {
        public Guid BoardId { get; set; }
        public int BoardIndex { get; set; }
    }

    public class UpdatePipelineBoardPositionRequestDto
    {
        public List<BoardPosition> Boards { get; set; } = new();
    }

    public class CloneBoardDto
    {
        public Guid boardId { get; set; }
        public List<Guid>? dealIds { get; set; }
    }

    public class DeleteBoardDto
    {
        public Guid deleteBoardId { get; set; }
        public string moveToBoardId { get; set; } = string.Empty;
        public Guid? ReasonId { get; set; }
    }

    public class UpdateBoardDto
    {
        public Guid BoardId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Color { get; set; }
    }
}

namespace obnora.DTO.Sales.PipelineDto.BoardsDto.Response
{
    public class UpdatePipelineBoardPositionResponse
    {
    }
}
