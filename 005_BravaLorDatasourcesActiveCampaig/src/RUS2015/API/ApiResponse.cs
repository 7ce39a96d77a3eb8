/*
 * Maps the status fields of a JSON API reply; ReadNextData treats a result_code of 1 as success.
 */
namespace BravaLor.Datasources.ActiveCampaign.RUS2015.API
{
    public class ApiResponse
    {
        public string result_message { get; set; }
        public int result_code { get; set; }
        public string result_output { get; set; }
    }
}
