/*
 * Exposes HTTP endpoints for searching, reading, editing, status-updating and deleting studies,
 * each delegating to ApiHandler inside Run with an operation label. Search turns every supplied
 * filter parameter into a query through QueryCreator. For each free-text word it also adds an OR
 * across many columns, chosen by the word's shape, and it combines all of these with AND. Input
 * problems raise ReturnStatusCodeException with a matching HTTP status. Edit and Delete check that
 * the signed-in account's authority is at least Admin before anything else.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class Studies : ApiContractBase
    {
        /// <summary>
        /// Matches any non-letter; a word with no match is letters only and may be a modality.
        /// </summary>
        private static readonly Regex NotModality = new Regex("[^a-zA-Z]");
        /// <summary>
        /// A word counts as date-like when it holds only digits and slashes.
        /// </summary>
        private static readonly Regex NotDate = new Regex("[^0-9\\/]");
        /// <summary>
        /// A word counts as time-like when it holds only digits, dots and colons.
        /// </summary>
        private static readonly Regex NotTime = new Regex("[^0-9\\.:]");

        [Get]
        public Task<SearchedItems<Study>> Search(int offset, int limit, string studyInstanceUID, string seriesInstanceUID, string sopInstanceUID, string patientID, string patientName, string patientBirthDate, string patientComments, string patientAge, string studyID, string studyDescription, string studyDate, string studyTime, string accessionNumber, string institutionName, string bodypartExamined, string seriesDescription, string seriesDate, string seriesTime, string seriesNumber, string sender, string edited, string[] orderby, string[] patientSex, string method, string[] modality, string[] word)
        {
            return Run(() =>
            {
                // Each filter parameter may carry an operator prefix understood by QueryCreator,
                // e.g. studyDate "=~2020/01/01~2020/12/31". Parameters left out are null and are
                // dropped by AddIfNotNull, so only supplied filters constrain the AND.
                var query = new List<QueryBase>();

                query.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", studyInstanceUID));
                query.AddIfNotNull(QueryCreator.Create("SeriesInstanceUID", seriesInstanceUID));
                query.AddIfNotNull(QueryCreator.Create("SOPInstanceUID", sopInstanceUID));
                query.AddIfNotNull(QueryCreator.Create("PatientID", patientID));
                query.AddIfNotNull(QueryCreator.Create("Modality", modality));
                query.AddIfNotNull(QueryCreator.Create("PatientName", patientName));
                query.AddIfNotNull(QueryCreator.Create("StudyDescription", studyDescription));
                query.AddIfNotNull(QueryCreator.Create("StudyID", studyID));
                query.AddIfNotNull(QueryCreator.Create("PatientAge", patientAge));
                query.AddIfNotNull(QueryCreator.Create("PatientComments", patientComments));
                query.AddIfNotNull(QueryCreator.Create("StudyDate", studyDate));
                query.AddIfNotNull(QueryCreator.Create("StudyTime", studyTime));
                query.AddIfNotNull(QueryCreator.Create("SeriesDate", seriesDate));
                query.AddIfNotNull(QueryCreator.Create("SeriesTime", seriesTime));
                query.AddIfNotNull(QueryCreator.Create("AccessionNumber", accessionNumber));
                query.AddIfNotNull(QueryCreator.Create("InstitutionName", institutionName));
                query.AddIfNotNull(QueryCreator.Create("BodypartExamined", bodypartExamined));
                query.AddIfNotNull(QueryCreator.Create("SeriesDescription", seriesDescription));
                query.AddIfNotNull(QueryCreator.Create("PatientBirthDate", patientBirthDate));
                query.AddIfNotNull(QueryCreator.Create("PatientSex", patientSex));
                query.AddIfNotNull(QueryCreator.Create("Sender", sender));
                query.AddIfNotNull(QueryCreator.Create("Method", method));
                query.AddIfNotNull(QueryCreator.Create("Edited", edited));
                // seriesNumber is parsed as an integer only when it has an operator prefix, e.g.
                // ">>2"; a plain "2" is compared as a string.
                query.AddIfNotNull(QueryCreator.Create("SeriesNumber", seriesNumber));
                
                if (word != null && word.Length > 0)
                {
                    // Each word gets its own OR group, numbered i + 1, and every group is ANDed
                    // with the filters, so every word must match somewhere in the study.
                    for (var i = 0; i < word.Length; i++)
                    {
                        var wquery = new List<QueryBase>();

                        // The "**" prefix selects Like and the surrounding % signs make it a
                        // substring match, e.g. word "smi" becomes "%smi%".
                        wquery.Add(QueryCreator.Create("PatientID", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("PatientName", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("StudyDescription", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("StudyID", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("PatientComments", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("PatientAge", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("InstitutionName", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("AccessionNumber", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("BodypartExamined", "**%" + word[i] + "%", i + 1));
                        wquery.Add(QueryCreator.Create("SeriesDescription", "**%" + word[i] + "%", i + 1));

                        // A single character, e.g. "M", is also tried as an exact patient sex.
                        if (word[i].Length == 1)
                            wquery.Add(QueryCreator.Create("PatientSex", word[i], i + 1));

                        // Letters-only words also search modality. Exactly two letters, e.g. "CT",
                        // match exactly; longer words match as substrings.
                        if (!NotModality.IsMatch(word[i]))
                        {
                            if (word[i].Length == 2)
                                wquery.Add(QueryCreator.Create("Modality", word[i], i + 1));
                            else
                                wquery.Add(QueryCreator.Create("Modality", "**%" + word[i] + "%", i + 1));
                        }

                        if (!NotDate.IsMatch(word[i]))
                        {
                            // A ten-character date-like word, e.g. "2020/01/01", is matched
                            // exactly against the three date columns. Shorter ones such as "2020"
                            // become substring matches.
                            if (word[i].Length == 10)
                            {
                                wquery.Add(QueryCreator.Create("PatientBirthDate", word[i], i + 1));
                                wquery.Add(QueryCreator.Create("StudyDate", word[i], i + 1));
                                wquery.Add(QueryCreator.Create("SeriesDate", word[i], i + 1));
                            }
                            else
                            {
                                wquery.Add(QueryCreator.Create("PatientBirthDate", "**%" + word[i] + "%", i + 1));
                                wquery.Add(QueryCreator.Create("StudyDate", "**%" + word[i] + "%", i + 1));
                                wquery.Add(QueryCreator.Create("SeriesDate", "**%" + word[i] + "%", i + 1));
                            }
                        }

                        // Digits-only words pass both the date and the time checks, so "2020" also
                        // searches the two time columns as a substring.
                        if (!NotTime.IsMatch(word[i]))
                        {
                            wquery.Add(QueryCreator.Create("StudyTime", "**%" + word[i] + "%", i + 1));
                            wquery.Add(QueryCreator.Create("SeriesTime", "**%" + word[i] + "%", i + 1));
                        }

                        query.Add(new OrQuery(wquery.ToArray()));
                    }
                }

                // With no filters and no words the unfiltered listing is used. orderby is applied
                // either way and may be null.
                if (query.Count == 0)
                    return ApiHandler.AllStudies(offset, limit, QueryCreator.CreateOrderBy(orderby));

                return ApiHandler.SearchStudies(offset, limit, new AndQuery(query.ToArray()), QueryCreator.CreateOrderBy(orderby));
            }, "Search");
        }

        [Get]
        public Task<Study> Find(string uid)
        {
            return Run(() =>
            {
                // An empty or missing uid is rejected before any lookup.
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindStudy(uid);
            }, "Find");
        }

        /// <summary>
        /// Looks up studies by patient ID through ApiHandler; an empty id is rejected with
        /// BadRequest.
        /// </summary>
        [Get]
        public Task<Study[]> FromPatientID(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindStudiesFromPatientID(id);
            }, "FromPatientID");
        }

        /// <summary>
        /// Looks up studies by accession number; an empty number is rejected the same way.
        /// </summary>
        [Get]
        public Task<Study[]> FromAccessionNumber(string number)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(number))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindStudiesFromAccessionNumber(number);
            }, "FromAccessionNumber");
        }

        [Put]
        public Task<Study> Edit(string uid, string patientID, string patientName, string patientBirthDate, string patientComments, string studyID, string studyDescription, string accessionNumber, string institutionName, string patientSex)
        {
            return Run(() =>
            {
                // The authority check comes first, so accounts below Admin get Unauthorized even
                // when the request is malformed.
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var item = ApiHandler.FindStudy(uid);

                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Every field follows the same rule: null leaves it unchanged, while any non-null
                // value, including an empty string, overwrites it.
                if (patientID != null)
                    item.PatientID = patientID;

                if (patientName != null)
                    item.PatientName = patientName;

                if (patientBirthDate != null)
                {
                    // An empty birth date clears the field. Any other value must be accepted by
                    // Date.TryParse, yet the original string, not the parsed Date, is stored.
                    if (patientBirthDate == "")
                    {
                        item.PatientBirthDate = "";
                    }
                    else
                    {
                        Date tmp;
                        if (!Date.TryParse(patientBirthDate, out tmp))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        item.PatientBirthDate = patientBirthDate;
                    }
                }

                if (patientComments != null)
                    item.PatientComments = patientComments;

                if (studyID != null)
                    item.StudyID = studyID;

                if (studyDescription != null)
                    item.StudyDescription = studyDescription;

                if (accessionNumber != null)
                    item.AccessionNumber = accessionNumber;

                if (institutionName != null)
                    item.InstitutionName = institutionName;

                if (patientSex != null)
                    item.PatientSex = patientSex;

                // Saves the edited study under the signed-in id. A null result is reported as
                // InternalServerError; otherwise the updated study is returned.
                var result = ApiHandler.UpdateStudy(SignedId, item);

                if (result == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return result;
            }, "Edit");
        }

        [Patch]
        public Task Update(string uid, ReportStatus? status)
        {
            return Run(() =>
            {
                // status is nullable so that an absent value is caught here; after this check the
                // cast cannot fail.
                if (string.IsNullOrEmpty(uid) || status == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var study = ApiHandler.FindStudy(uid);

                if (study == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                study.ReportStatus = (ReportStatus) status;

                // A false result from the status update becomes InternalServerError.
                if (!ApiHandler.UpdateStudyStatus(study))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            }, "Update");
        }

        [Delete]
        public Task Delete(string uid)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Checking existence first gives NotFound for an unknown uid instead of passing it
                // on to DeleteStudy.
                if (ApiHandler.FindStudy(uid) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                ApiHandler.DeleteStudy(SignedId, uid);
            }, "Delete");
        }
    }
}
