/*
 * Carries a total amount, a list of stage names and a list of amounts, plus a name-and-amount pair
 * per stage.
 */
namespace obnora.DTO.Analytics.Module.Deal{
    public class StageWisePipelineValueDto{
        public double TotalAmount {get;set;}
        public List<string> Stages {get;set;} = [];
        public List<double> Amount {get;set;}
    }

    public class PipelineStagesDto{
        public string Name {get;set;}
        public double Amount {get;set;}
    }
}
