/*
 * Contact person record for Unit4 Multivers with name, title, job, department, phone, fax and
 * email fields. Every property, including identifiers such as ContactId, DepartmentId, GenderId
 * and OrganizationId, is a string with a public getter and setter.
 */
using Newtonsoft.Json;

namespace Unit4MultiversDatasourceDll.Model
{
    public class ContactInfo
    {
        public string ContactId { get; set; }

        public string DepartmentDescription { get; set; }
 
        public string DepartmentId { get; set; }
 
        public string Email { get; set; }

        public string Fax { get; set; }
 
        public string FullName { get; set; }
 
        public string GenderId { get; set; }
 
        public string Initials { get; set; }
 
        public string JobTitle { get; set; }
 
        public string JobTitleDescription { get; set; }
 
        public string MobilePhone { get; set; }
 
        public string Name { get; set; }
 
        public string OrganizationId { get; set; }

        public string Salutation { get; set; }
 
        public string Telephone { get; set; }
 
        public string TitlePrefix { get; set; }
 
        public string TitleSuffix { get; set; }
    }
}
