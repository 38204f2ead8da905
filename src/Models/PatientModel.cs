/*
 * Patient identity fields, with the gender typed by the Gender model of the Egelke eID client
 * library.
 */
using Egelke.Eid.Client.Model;

namespace zalvimex.eid.reader.Models;

    public class PatientModel
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public Gender gender { get; set; }
        public DateTime dob { get; set; }
        public string postalCode { get; set; }
        public string nationalId { get; set; }
    }
