/*
 * Serves a read-only medium of DICOM files, read through the DIR property, as the data source
 * behind the API, database and import interfaces. Study, series and instance queries read DIR
 * records, convert them to entity types, and filter query trees in memory with Matches. The view
 * methods register sessions in a static dictionary that GetImage then requires; GetImage decodes
 * frames into per-session temp folders and caches each Image in its session. The accounts are one
 * admin account built in the constructor. Any call that would change stored data returns false,
 * null, zero or an empty result.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Series = CALVATIA.DSP.Entities.Series;

namespace DICOMHost
{
    public class Model : IApiHandler, IDBHandler, IImporter
    {
        /// <summary>
        /// Shared by every Model in the process. Keys are the short lowercase ids from GetTempId.
        /// Each ViewStatus holds its session's account, timestamp and an Images cache keyed by SOP
        /// instance UID, which GetImage fills.
        /// </summary>
        public static ConcurrentDictionary<string, ViewStatus> ViewStatuses = new ConcurrentDictionary<string, ViewStatus>();

        /// <summary>
        /// The only account the model knows. Its Id never changes after construction; UpdateAccount
        /// can change only Name and Settings.
        /// </summary>
        Account SignedAccount;

        protected Model()
        {
            // Id and Name start as the same string and Settings as empty. Because the authority is
            // Admin, GetAccountCount reports one account that is also an admin.
            SignedAccount = new Account("sonicdicom_media_guest") { Authority = Authority.Admin, Name = "sonicdicom_media_guest", Settings = "" };
        }

        public Model(string startupPath) : this()
        {
            StartupPath = startupPath;
        }

        string StartupPath { get; }

        #region DICOM

        /// <summary>
        /// Set from outside after construction. While it is null, the study, series and instance
        /// finders return null or empty results instead of reading the medium.
        /// </summary>
        public CALVATIA.DICOM3.DIR DIR { get; set; }

        public string Id
        {
            get { return ""; }
        }

        public IWebServerLogger WebServerLogger
        {
            get { return null; }
        }
        /// <summary>
        /// 모든 계정을 불러옵니다.
        /// </summary>
        /// <param name="orderBys">정렬 기준 속성</param>
        /// <returns>검색된 계정</returns>
        public Account[] AllAccounts(params OrderBy[] orderBys)
        {
            // orderBys is not applied; with a single element there is no order to choose.
            return new Account[] { SignedAccount };
        }
        /// <summary>
        /// 지정된 고유 ID에 해당되는 계정을 불러옵니다.
        /// </summary>
        /// <param name="id">고유 ID</param>
        /// <returns>계정</returns>
        public Account FindAccount(string id)
        {
            // The id match ignores case, so upper- and lower-case forms of the id both find the
            // account. A new Account built from its fields is returned, so only UpdateAccount
            // changes SignedAccount.
            if (SignedAccount.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return new Account(SignedAccount.Id) { Authority = Authority.Admin, Name = SignedAccount.Name, Settings = SignedAccount.Settings };
            }
            return null;
        }
        /// <summary>
        /// 지정된 계정 정보를 갱신합니다.
        /// </summary>
        /// <returns>결과</returns>
        /// <param name="account">계정</param>
        /// <param name="password">로그인 시 사용될 암호. Null 일 경우 기존 암호를 유지합니다.</param> 
        public bool UpdateAccount(Account account, string password = null)
        {
            // The checks run in this order: any password change, any non-admin authority, then any
            // other id is refused with false. Only an update that passes all three copies Name and
            // Settings.
            if (password != null)
            {
                return false;
            }
            if (account.Authority != Authority.Admin)
            {
                return false;
            }
            if (!SignedAccount.Id.Equals(account.Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            SignedAccount.Name = account.Name;
            SignedAccount.Settings = account.Settings;
            return true;
        }
        /// <summary>
        ///  계정의 수를 가져옵니다.
        /// </summary>
        /// <returns>전체 계정, 관리자 계정</returns>
        public Tuple<int, int> GetAccountCount()
        {
            // The pair is (total accounts, admin accounts), fixed at one each.
            return Tuple.Create(1, 1);
        }
        /// <summary>
        /// 지정된 고유 ID에 해당되는 학습을 불러옵니다.
        /// </summary>
        /// <param name="uid">고유 ID</param>
        /// <returns>학습</returns>
        public Study FindStudy(string uid)
        {
            if (DIR == null)
                return null;
            return DIR.GetStudy(uid).ToStudy();
        }
        /// <summary>
        /// 지정된 조건으로 학습을 검색합니다.
        /// </summary>
        /// <param name="offset">오프셋</param>
        /// <param name="limit">최대 수</param>
        /// <param name="orderBys">정렬 기준 속성</param>
        /// <returns>검색 결과</returns>
        public SearchedItems<Study> AllStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new SearchedItems<Study>(new Study[0] { }, 0, offset, 0);
            // Newest first, by date and then time; orderBys is ignored. For example, with 25
            // studies, offset 20 and limit 10, Skip and Take return the last 5.
            var s = DIR.Studies.OrderByDescending(x => x.StudyDate).ThenByDescending(x => x.StudyTime).Skip(offset).Take(limit).Select(x => x.ToStudy());
            var l = s.ToArray();
            // The arguments are the page, the total before paging (25 in the example), the offset
            // and the page size (5).
            return new SearchedItems<Study>(l, DIR.Studies.Length, offset, l.Length);
        }
        /// <summary>
        /// 지정된 고유 번호로 조회된 학습을 불러옵니다.
        /// </summary>
        /// <param name="number">고유 번호</param>
        /// <returns>학습</returns>
        public Study[] FindStudiesFromAccessionNumber(string number, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new Study[0] { };
            // The accession match ignores case. The static string.Equals returns true when both
            // values are null, so a null number finds studies whose accession number is null.
            return DIR.Studies.Where(x => string.Equals(x.AccessionNumber, number, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.StudyDate).ThenByDescending(x => x.StudyTime).Select(x => x.ToStudy()).ToArray();
        }
        /// <summary>
        /// 지정된 환자 ID로 조회된 학습을 불러옵니다.
        /// </summary>
        /// <param name="id">환자 ID</param>
        /// <returns>학습</returns>
        public Study[] FindStudiesFromPatientID(string id, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new Study[0] { };
            // Same matching and order as the accession search, but applied to the patient ID of
            // each study's patient record.
            return DIR.Studies.Where(x => string.Equals(x.DIRPatient.PatientID, id, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.StudyDate).ThenByDescending(x => x.StudyTime).Select(x => x.ToStudy()).ToArray();
        }
        /// <summary>
        /// 지정된 조건으로 모든 학습을 검색합니다.
        /// </summary>
        /// <param name="offset">오프셋</param>
        /// <param name="limit">최대 수</param>
        /// <param name="query">검색 조건</param>
        /// <param name="orderBys">정렬 기준 속성</param>
        /// <returns>검색 결과</returns>
        public SearchedItems<Study> SearchStudies(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new SearchedItems<Study>(new Study[0] { }, 0, offset, 0);
            // A study matches when any of its instances satisfies the query, ordered and paged
            // like AllStudies.
            var matches = DIR.Studies.Where(study => MediumInstances(study).Any(x => Matches(x.Item2, query))).ToArray();
            // matches is materialized once, so the total count and the page come from the same
            // evaluation of the query.
            var l = matches.OrderByDescending(x => x.StudyDate).ThenByDescending(x => x.StudyTime).Skip(offset).Take(limit).Select(x => x.ToStudy()).ToArray();
            return new SearchedItems<Study>(l, matches.Length, offset, l.Length);
        }

        /// <summary>
        /// Each instance of the study on the medium with the series that holds it.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Tuple<DIRSeries, Instance>> MediumInstances(DIRStudy study)
        {
            // Runs lazily. Each image is converted with its study and series, so Matches can test
            // study- and series-level properties on the Instance.
            return DIR.GetSeriesFromStudy(study.StudyInstanceUID).SelectMany(series =>
                DIR.GetImageFromSeries(series.SeriesInstanceUID).Select(image => Tuple.Create(series, image.ToInstance(study, series))));
        }

        /// <summary>
        /// Evaluates the query on one item with the meaning its SQL has: a field that is null or
        /// not a property of the item's type never matches, text compares ignoring case and LIKE
        /// takes % and _.
        /// </summary>
        private static bool Matches(object item, QueryBase query)
        {
            // An AND with an empty list matches, because All is true on an empty sequence.
            if (query is AndQuery)
                return ((AndQuery)query).QueryList.All(q => Matches(item, q));
            if (query is OrQuery)
                return ((OrQuery)query).QueryList.Count == 0 || ((OrQuery)query).QueryList.Any(q => Matches(item, q));
            // Every other query is a field query. The field name is looked up by reflection among
            // the public instance properties of the item's runtime type, and the name must match
            // exactly.
            var property = item.GetType().GetProperty(((FieldQueryBase)query).FieldName);
            var value = property?.GetValue(item);
            // A missing property never matches, whether or not the query is negated. Otherwise the
            // value's null state is compared against IsNot: for example, a value of "x" with IsNot
            // set gives false != true, which matches.
            if (query is IsNullQuery)
                return property != null && (value == null) != ((IsNullQuery)query).IsNot;
            // Every comparison below this point can assume a non-null value.
            if (value == null)
                return false;
            if (query is BetweenQuery)
            {
                var between = (BetweenQuery)query;
                // Both bounds are inclusive and IsNot inverts the result. For example, with an
                // Int32 type, a value of 5 matches 1 to 5, and with IsNot set it does not.
                return (Compare(value, between.From, between.DbType) >= 0 && Compare(value, between.To, between.DbType) <= 0) != between.IsNot;
            }
            var field = (FieldQuery)query;
            switch (field.SqlOperator)
            {
                case SqlOperator.NotEqual: return Compare(value, field.Value, field.DbType) != 0;
                case SqlOperator.GreaterThan: return Compare(value, field.Value, field.DbType) > 0;
                case SqlOperator.GreaterThanOrEqual: return Compare(value, field.Value, field.DbType) >= 0;
                case SqlOperator.LessThan: return Compare(value, field.Value, field.DbType) < 0;
                case SqlOperator.LessThanOrEqual: return Compare(value, field.Value, field.DbType) <= 0;
                case SqlOperator.Like:
                    // Regex.Escape leaves % and _ unchanged, so they become .* and . after
                    // escaping, and the anchors force a whole-string match. For example, "AB%"
                    // matches "abc" because case is ignored. Singleline lets .* cross line breaks.
                    var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(field.Value.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
                    return System.Text.RegularExpressions.Regex.IsMatch(value.ToString(), pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                case SqlOperator.Flags:
                    // Every bit of the operand must be set. With flags 6, a value of 7 gives 7 & 6
                    // = 6 and matches; a value of 5 gives 4 and does not.
                    var flags = Convert.ToInt32(field.Value);
                    return (Convert.ToInt32(value) & flags) == flags;
                // Equal, and any operator not listed above, falls through to equality.
                default: return Compare(value, field.Value, field.DbType) == 0;
            }
        }

        /// <summary>
        /// For Int32 fields both sides are converted to long, so 10 sorts after 9. Every other type
        /// compares as ordinal text ignoring case, so "10" sorts before "9". A null operand
        /// compares below any value.
        /// </summary>
        private static int Compare(object value, object operand, System.Data.DbType dbType)
        {
            if (dbType == System.Data.DbType.Int32)
                return Convert.ToInt64(value).CompareTo(Convert.ToInt64(operand));
            return string.Compare(value.ToString(), operand?.ToString(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The series that hold an instance satisfying the query, ordered like FindSeriesFromStudy.
        /// </summary>
        public SearchedItems<Series> SearchSeries(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new SearchedItems<Series>(new Series[0] { }, 0, offset, 0);
            // Every instance on the medium is tested. Instances of one series share the same
            // series object from MediumInstances, so Distinct lists a series with several matching
            // instances only once.
            var matches = DIR.Studies.SelectMany(MediumInstances).Where(x => Matches(x.Item2, query)).Select(x => x.Item1).Distinct().ToArray();
            // matches.Length is the total before paging; the order matches FindSeriesFromStudy.
            var l = matches.OrderBy(s => s.SeriesDate).ThenBy(s => s.SeriesTime).ThenBy(s => s.SeriesNumber.ToInt32()).Skip(offset).Take(limit).Select(s => s.ToSeries()).ToArray();
            return new SearchedItems<Series>(l, matches.Length, offset, l.Length);
        }

        /// <summary>
        /// The instances of the medium satisfying the query, ordered by instance number.
        /// </summary>
        public SearchedItems<Instance> SearchInstances(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new SearchedItems<Instance>(new Instance[0] { }, 0, offset, 0);
            var matches = DIR.Studies.SelectMany(MediumInstances).Select(x => x.Item2).Where(x => Matches(x, query)).ToArray();
            // The total counts every matching instance. Only the page is ordered and cut by offset
            // and limit.
            var l = matches.OrderBy(x => x.InstanceNumber).Skip(offset).Take(limit).ToArray();
            return new SearchedItems<Instance>(l, matches.Length, offset, l.Length);
        }

        /// <summary>
        /// The accounts of AllAccounts satisfying the query, in its order.
        /// </summary>
        public SearchedItems<Account> SearchAccounts(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            // The single account is the only candidate, so the total is 0 or 1.
            var matches = AllAccounts().Where(x => Matches(x, query)).ToArray();
            var l = matches.Skip(offset).Take(limit).ToArray();
            return new SearchedItems<Account>(l, matches.Length, offset, l.Length);
        }

        /// <summary>
        /// 지정된 고유 ID에 해당되는 Series를 불러옵니다.
        /// </summary>
        /// <param name="uid">고유 ID</param>
        /// <returns>Series</returns>
        public Series FindSeries(string uid)
        {
            if (DIR == null)
                return null;
            // FindStudy and this method check only DIR for null before converting what the
            // directory returns.
            return DIR.GetSeries(uid).ToSeries();
        }
        /// <summary>
        /// 조건에 만족되는 Series들을 검색합니다.
        /// </summary>
        /// <param name="study">Study UID</param>
        /// <param name="orderBys">정렬 순서</param>
        /// <returns>Series</returns>
        public Series[] FindSeriesFromStudy(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new Series[0] { };
            // Oldest first, unlike the study lists: by series date, then time, then series number
            // converted to an integer.
            return DIR.GetSeriesFromStudy(uid).OrderBy(s => s.SeriesDate).ThenBy(s => s.SeriesTime).ThenBy(s => s.SeriesNumber.ToInt32()).Select(s => s.ToSeries()).ToArray();
        }
        /// <summary>
        /// 지정된 고유 ID에 해당되는 검사를 불러옵니다.
        /// </summary>
        /// <param name="uid">고유 ID</param>
        /// <returns>검사</returns>
        public Instance FindInstance(string uid)
        {
            if (DIR == null)
                return null;
            // The image record names its series and study by UID. A missing link at any of the
            // three steps yields null instead of a partial Instance.
            var image = DIR.GetImage(uid);
            if (image == null)
                return null;

            var series = DIR.GetSeries(image.SeriesInstanceUID);
            if (series == null)
                return null;

            var study = DIR.GetStudy(image.StudyInstanceUID);
            if (study == null)
                return null;

            return image.ToInstance(study, series);
        }
        /// <summary>
        /// 조건에 만족되는 인스턴스를 검색합니다.
        /// </summary>
        /// <param name="series">시리즈 UID</param>
        /// <param name="orderBys">정렬 기준 속성</param>
        /// <returns>검색 결과</returns>
        public Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new Instance[0] { };

            // The series and study are looked up from the first image and used for every image. An
            // empty series yields null, which RefreshView skips.
            var images = DIR.GetImageFromSeries(uid).ToArray();
            if (images == null || images.Length == 0)
                return null;
            var series = DIR.GetSeries(images[0].SeriesInstanceUID);
            if (series == null)
                return null;
            var study = DIR.GetStudy(images[0].StudyInstanceUID);
            if (study == null)
                return null;

            return images.OrderBy(s => s.InstanceNumber.ToInt32()).Select(s => s.ToInstance(study, series)).ToArray();
        }
        /// <summary>
        /// 조건에 만족되는 인스턴스를 검색합니다.
        /// </summary>
        /// <param name="study">스터디 UID</param>
        /// <param name="orderBys">정렬 기준 속성</param>
        /// <returns>검색 결과</returns>
        public Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
                return new Instance[0] { };
            // A missing study gives null. Otherwise instances come series by series in the order
            // the directory returns them, without sorting.
            var study = DIR.GetStudy(uid);
            if (study == null)
                return null;

            var list = new System.Collections.Generic.List<Instance>();
            foreach (var series in DIR.GetSeriesFromStudy(uid))
            {
                foreach (var s in DIR.GetImageFromSeries(series.SeriesInstanceUID))
                {
                    list.Add(s.ToInstance(study, series));
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// 지정된 고유 ID에 해당되는 Instance의 이미지 정보를 가져옵니다.
        /// </summary>
        /// <param name="uid">Instance UID</param>
        /// <returns>이미지 정보</returns>
        public CALVATIA.DICOM3.Imaging.Image GetImage(string account, string id, string uid)
        {
            ViewStatus status = null;
            // The session must already be registered by View or RefreshView, and the id is
            // lowercased before lookup. Without a session, nothing is decoded.
            ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return null;
            }

            // The frames go to temp/id/uid. CombineInFolder returns null when id or uid would lead
            // outside the temp folder, for example through "..".
            var folder = CombineInFolder(GetTempFolder(), id, uid);
            if (folder == null)
            {
                return null;
            }

            CALVATIA.DICOM3.Imaging.Image image = null;
            // A cached Image is returned as is, so each instance is decoded at most once per
            // session unless two calls race before the cache is filled.
            if (status.Images.TryGetValue(uid, out image))
            {
                return image;
            }

            image = ToImage(DIR.GetImage(uid));
            if (image == null)
            {
                return null;
            }
            image.TempFolder = folder;

            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            var decoder = new PixelDataDecoder(image);
            var options = new ParallelOptions { MaxDegreeOfParallelism = CALVATIA.DICOM3.Imaging.Util.ProcessorCount };
            // Frames are decoded in parallel. Each frame is written under a random name and then
            // moved to its enumeration index ("0", "1", …), so a frame file appears under its
            // index only after all its bytes are written.
            Parallel.ForEach(decoder.DecodeFrames(), options, (bytes, state, index) =>
            {
                var tempPath = Path.Combine(folder, Path.GetRandomFileName());
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                var filePath = Path.Combine(folder, index.ToString());
                // When a frame file with this index already exists, or another decode of the same
                // instance moves its copy there first, it is kept and the new copy is deleted.
                try
                {
                    if (!File.Exists(filePath))
                    {
                        File.Move(tempPath, filePath);
                    }
                }
                catch (IOException) when (File.Exists(filePath))
                {
                }
                // After a successful move the random name no longer exists, and File.Delete on a
                // missing file does nothing, so the temporary copy is gone either way.
                File.Delete(tempPath);
            });

            // MIN/MAX Values는 Decoding 시에 추출됨.
            if (image.PhotometricInterpretation == "MONOCHROME1" ||
                image.PhotometricInterpretation == "MONOCHROME2")
            {
                // Only the first value of MinValues and MaxValues, as set by decoding, is used.
                var max = image.MaxValues[0];
                var min = image.MinValues[0];

                // WindowLevel Value가 없음.
                if (image.WindowLevels == null
                    || image.WindowLevels.Length == 0)
                {
                    // The window spans the rescaled range. For example, slope 1 and intercept
                    // -1024 turn stored 0 and 4096 into -1024 and 3072, which gives width 4096 and
                    // center 3072 - 2048 = 1024.
                    var _max = max * image.RescaleSlope + image.RescaleIntercept;
                    var _min = min * image.RescaleSlope + image.RescaleIntercept;
                    image.WindowLevels = new WindowLevel[]{
                        new WindowLevel((int)(_max - _min), (int)(_max - (_max - _min) / 2))
                    };
                }
                // WindowLevel의 Value가 0임.
                for (int i = 0; i < image.WindowLevels.Length; i++)
                {
                    // A width below 1 is replaced with the same derived window, and the other
                    // entries are kept.
                    if (image.WindowLevels[i].Width < 1)
                    {
                        var _max = max * image.RescaleSlope + image.RescaleIntercept;
                        var _min = min * image.RescaleSlope + image.RescaleIntercept;

                        image.WindowLevels[i] = new WindowLevel((int)(_max - _min), (int)(_max - (_max - _min) / 2));
                    }
                }
            }
            else
            {
                // Color and other non-monochrome images always get a fixed 255/127 window,
                // whatever the file holds.
                image.WindowLevels = new WindowLevel[] { new WindowLevel(255, 127) };
            }

            // If another thread cached this uid first, its Image stays in the cache and this call
            // returns its own copy.
            status.Images.TryAdd(uid, image);

            return image;
        }
        /// <summary>
        /// 지정된 고유 ID에 해당되는 Instance의 메타 데이터를 가져옵니다.
        /// </summary>
        /// <param name="uid">Instance UID</param>
        /// <returns>메타 데이터</returns>
        public ElementItem[] GetMetaData(string uid)
        {
            var image = DIR.GetImage(uid);
            if (image == null)
            {
                return null;
            }
            var filePath = GetFile(image);
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A file shorter than the 128-byte preamble plus the 4-byte prefix is refused.
                // When the bytes at offset 128 are not the expected prefix, reading restarts at 0,
                // so files without a preamble are read too.
                if (stream.Length < 132)
                {
                    return null;
                }
                stream.Position = 128;
                if (((stream.ReadByte() << 24) +
                    (stream.ReadByte() << 16) +
                    (stream.ReadByte() << 8) +
                    stream.ReadByte()) != 0x4449434D)
                {
                    stream.Position = 0;
                }

                // SpecificCharacterSet을 Parsing하기 위해 처음에 지정된 Charset은 존재하는 것으로 가정함.
                string[] currentCharset = { "ISO 2022 IR 6" };
                using (var reader = new ElementReader(stream, true))
                {
                    // 날라온 순서 그대로 가지고 있어야 순차적으로 읽을 수 있다.
                    var length = stream.Length;
                    var elements = new ElementSet();
                    // Each Read advances the stream. Elements are collected in file order until
                    // the end of the stream.
                    while (length > stream.Position)
                    {
                        elements.Add(reader.Read());
                    }

                    var result = new System.Collections.Generic.List<ElementItem>();
                    foreach (var element in elements)
                    {
                        if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                        {
                            // 구문을 Decoding하기 전에 미리 CharSet을 추출하고 변경해야함.
                            var charset = DataReader.ReadStringArray(element);
                            // The default charset is replaced only by a non-empty value that is
                            // not the default on its own. An empty or absent value keeps the
                            // previous charset.
                            if (charset != null && charset.Length != 0 && !(charset.Length == 1 && charset[0] == "ISO 2022 IR 6"))
                            {
                                currentCharset = charset;
                            }
                        }
                        // Each item is decoded with the charset in effect at that point, so
                        // elements before the character set element use the default.
                        result.Add(new ElementItem(element, reader, currentCharset));
                    }
                    return result.ToArray();
                }
            }
        }

        private CALVATIA.DICOM3.Imaging.Image ToImage(DIRImage image)
        {
            // A null record or a file path outside the medium's folder gives null.
            var file = image == null ? null : GetFile(image);
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            FileInfo fileInfo = new FileInfo(file);
            if (!fileInfo.Exists)
            {
                return null;
            }

            using (FileStream stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var img = CALVATIA.DICOM3.Imaging.ImageReader.Read(stream);
                if (img == null)
                {
                    return null;
                }
                // Records the absolute path of the file the image was read from.
                img.SourceFile = fileInfo.FullName;
                return img;
            }
        }

        private string GetFile(DIRImage image)
        {
            // ReferencedFileID is resolved against the folder that holds the DIR file, and null is
            // returned if it leads outside that folder.
            return CombineInFolder(Path.GetDirectoryName(DIR.FilePath), image.ReferencedFileID);
        }

        private static string CombineInFolder(string baseFolder, params string[] parts)
        {
            // An empty base means the current directory. Both paths are made absolute, so any ".."
            // segments are resolved before the prefix check.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var full = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
            // The trailing separator stops a sibling folder from passing the check: a root of
            // "C:\temp\DICOM" would otherwise accept "C:\temp\DICOMX\a".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // The prefix test ignores case, and null marks a path outside the base.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        public string GetSeriesImage(string account, string uid)
        {
            var folder = CombineInFolder(GetTempFolder(), uid);
            if (folder == null)
            {
                return null;
            }

            // The thumbnail is cached once per series UID and reused by later calls without
            // decoding again.
            var filePath = Path.Combine(folder, "Thumbnail.jpg");
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // The thumbnail is drawn from the series image with the lowest instance number.
            var path = DIR.GetImageFromSeries(uid).OrderBy(x => x.InstanceNumber.ToInt32()).FirstOrDefault();
            if (path == null)
            {
                return null;
            }

            var image = ToImage(path);
            if (image == null || image.PixelData < 0)
            {
                return null;
            }

            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            var bytes = new PixelDataDecoder(image).DecodeFirstFrame();
            if (bytes == null)
            {
                throw new NullReferenceException("bytes");
            }

            // Missing min or max values default to 0.
            var max = 0;
            if (image.MaxValues != null && image.MaxValues.Length > 0)
            {
                max = image.MaxValues[0];
            }

            var min = 0;
            if (image.MinValues != null && image.MinValues.Length > 0)
            {
                min = image.MinValues[0];
            }

            // Non-monochrome images keep this fixed window.
            var wl = new WindowLevel(255, 127);
            // Calculate Window Level
            if (image.PhotometricInterpretation == "MONOCHROME1" ||
                image.PhotometricInterpretation == "MONOCHROME2")
            {
                // WindowLevel Value가 없음.
                if (image.WindowLevels != null && image.WindowLevels.Length > 0)
                {
                    // A monochrome image uses its first stored window. The window is derived from
                    // min and max, as in GetImage, only when the file has none.
                    wl = image.WindowLevels[0];
                }
                else
                {
                    var _max = max * image.RescaleSlope + image.RescaleIntercept;
                    var _min = min * image.RescaleSlope + image.RescaleIntercept;
                    wl = new WindowLevel((int)(_max - _min), (int)(_max - (_max - _min) / 2));
                }
            }

            var filter = new NearestNeighborFilter(image);
            var source = filter.GetBitmap(PseudoColor.Grayscale, 0, bytes, 1, 0, 0, image.Width, image.Height, false, false, false, wl.Width, wl.Center, max, min);

            // Checked again because a concurrent call may have written the thumbnail while this
            // one was rendering, and CreateNew throws if the file exists.
            if (File.Exists(filePath) == true) return filePath;
            using (var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Encodes the rendered bitmap as one JPEG frame at quality 70.
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { Frames = { System.Windows.Media.Imaging.BitmapFrame.Create(source) }, QualityLevel = 70 };
                encoder.Save(stream);
            }
            return filePath;
        }

        public string GetTempFolder()
        {
            // Shared by all sessions and all thumbnails: session folders and series thumbnails are
            // placed directly under it.
            return Path.Combine(Path.GetTempPath(), "DICOM", SignedAccount.Id);
        }

        public ViewStatus View(string account)
        {
            // GetTempId already rejects ids in use, but the folder check and TryAdd are repeated
            // because another caller may take the id in between. Either failure recurses for a
            // fresh id.
            var id = GetTempId();
            var folder = Path.Combine(GetTempFolder(), id);
            if (Directory.Exists(folder) == true)
            {
                return View(account);
            }

            var status = new ViewStatus(id);
            status.Timestamp = System.DateTime.Now;
            status.Account = account;

            if (ViewStatuses.TryAdd(id, status) == true)
            {
                return status;
            }
            else
            {
                return View(account);
            }
        }

        public void RefreshView(string account, string id, string[] uids)
        {
            // An id that is already registered causes no work, including no second decode.
            if (ViewStatuses.ContainsKey(id) == true)
            {
                return;
            }
            var status = new ViewStatus(id);
            status.Timestamp = System.DateTime.Now;
            status.Account = account;

            if (ViewStatuses.TryAdd(id, status) == true)
            {
                // Decoding runs in the background, so the caller returns before any image is
                // cached. Each listed series is processed in parallel, and instances already in
                // the session cache are skipped.
                Task.Run(() =>
                {
                    Parallel.ForEach(uids, (series) =>
                    {
                        var array = this.FindInstancesFromSeries(series);
                        if (array == null)
                        {
                            return;
                        }
                        foreach (var instance in array)
                        {
                            if (status.Images.ContainsKey(instance.SOPInstanceUID))
                            {
                                continue;
                            }
                            GetImage(account, id, instance.SOPInstanceUID);
                        }
                    });
                });
            }
        }

        public ViewStatus FindViewStatus(string id)
        {
            ViewStatus status = null;
            ViewStatuses.TryGetValue(id, out status);
            return status;
        }

        public ViewStatus UpdateViewStatus(string account, string id)
        {
            var status = FindViewStatus(id);
            if (status == null)
            {
                return null;
            }
            // Another account gets the status back without refreshing its timestamp; only the
            // owner's call updates Timestamp.
            if (status.Account != account)
            {
                return status;
            }
            status.Timestamp = System.DateTime.Now;
            return status;
        }

        private string GetTempId()
        {
            var guid = Guid.NewGuid();
            // The first group of a new GUID is its 8 lowercase hex digits; for example
            // "3f2a9c1e-…" gives "3f2a9c1e". A value already used by a session or by an existing
            // folder is drawn again.
            var d = guid.ToString().ToLower().Split('-');
            var folder = Path.Combine(GetTempFolder(), d[0]);
            if (ViewStatuses.ContainsKey(d[0]) == false && Directory.Exists(folder) == false)
            {
                return d[0];
            }
            else
            {
                return GetTempId();
            }
        }

        #endregion

        #region Read-only medium

        // The medium is read-only and has one built-in account, so what would change the store,
        // or needs a database or a PACS, is refused with false, null, zero or nothing found.

        public bool AddAccount(Account account, string password) { return false; }
        public bool DeleteAccount(string id) { return false; }

        public ExportStatus FindExportStatus(string id) { return null; }
        public ExportStatus Export(Instance[] instances, ExportRequest request) { return null; }
        public bool CancelExport(string id) { return false; }

        public StorageStatus FindStorageStatus(string id) { return null; }
        public StorageStatus Storage(Instance[] instances, SendSetting setting) { return null; }
        public bool CancelStorage(string id) { return false; }

        public SearchedItems<Document> SearchDocuments(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<Document>(new Document[0] { }, 0, offset, 0); }
        public Document[] FindDocumentsFromReport(int no, params OrderBy[] orderBys) { return new Document[0] { }; }
        public Document FindDocument(Guid id) { return null; }
        public Guid AddDocument(Document document) { return Guid.Empty; }
        public bool UpdateDocument(Document document) { return false; }

        public Study UpdateInstance(string account, Instance instance) { return null; }
        public void DeleteInstance(string account, string uid) { }
        /// <summary>
        /// Every import is reported as CouldNotSaveDB for the given file name.
        /// </summary>
        public ImportResult Import(string filePath, string fileName, string sender, DBMethod method) { return new ImportResult(ImportStatus.CouldNotSaveDB, fileName); }
        /// <summary>
        /// The message is just the enum member's name.
        /// </summary>
        public string GetImportStatusMessage(ImportStatus status) { return status.ToString(); }

        public SearchedItems<Provider> SearchProviders(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<Provider>(new Provider[0] { }, 0, offset, 0); }
        public Provider[] AllProviders(params OrderBy[] orderBys) { return new Provider[0] { }; }
        public Provider FindProvider(int no) { return null; }
        public Provider[] FindProviderFromPort(int port) { return new Provider[0] { }; }
        public int AddProvider(Provider provider) { return 0; }
        public bool UpdateProvider(Provider provider) { return false; }
        public bool DeleteProvider(int no) { return false; }

        public SearchedItems<Report> AllReports(int offset, int limit, params OrderBy[] orderBys) { return new SearchedItems<Report>(new Report[0] { }, 0, offset, 0); }
        public SearchedItems<Report> SearchReports(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<Report>(new Report[0] { }, 0, offset, 0); }
        public Report FindReport(int no) { return null; }
        public Report[] FindReportsFromStudy(string uid) { return new Report[0] { }; }
        public int AddReport(Report report) { return 0; }
        public bool UpdateReport(Report report) { return false; }

        public SearchedItems<SendSetting> SearchSendSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<SendSetting>(new SendSetting[0] { }, 0, offset, 0); }
        public SendSetting[] AllSendSettings(params OrderBy[] orderBys) { return new SendSetting[0] { }; }
        public SendSetting FindSendSetting(int no) { return null; }
        public SendSetting[] FindSendSettingsFromAccount(string id, params OrderBy[] orderBys) { return new SendSetting[0] { }; }
        public int AddSendSetting(SendSetting setting) { return 0; }
        public bool UpdateSendSetting(SendSetting setting) { return false; }
        public bool DeleteSendSetting(int no) { return false; }

        public Study UpdateSeries(string account, Series series) { return null; }
        public void DeleteSeries(string account, string uid) { }

        public ServerStatus GetServerStatus() { return null; }
        public string[] GetErrorMessages() { return new string[0]; }

        public Study UpdateStudy(string account, Study study) { return null; }
        public bool UpdateStudyStatus(Study study) { return false; }
        public void DeleteStudy(string account, string uid) { }

        public SearchedItems<TemplateFolder> SearchTemplateFolders(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<TemplateFolder>(new TemplateFolder[0] { }, 0, offset, 0); }
        public TemplateFolder[] FindTemplateFoldersFromParent(string account, int parent, params OrderBy[] orderBys) { return new TemplateFolder[0] { }; }
        public TemplateFolder FindTemplateFolder(int no) { return null; }
        public int AddTemplateFolder(TemplateFolder folder) { return 0; }
        public bool UpdateTemplateFolder(TemplateFolder folder) { return false; }
        public bool DeleteTemplateFolder(int no) { return false; }

        public SearchedItems<TemplateItem> SearchTemplateItems(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<TemplateItem>(new TemplateItem[0] { }, 0, offset, 0); }
        public TemplateItem[] FindTemplateItemsFromParent(string account, int parent, params OrderBy[] orderBys) { return new TemplateItem[0] { }; }
        public TemplateItem FindTemplateItem(int no) { return null; }
        public int AddTemplateItem(TemplateItem item) { return 0; }
        public bool UpdateTemplateItem(TemplateItem item) { return false; }
        public bool DeleteTemplateItem(int no) { return false; }

        public SearchedItems<User> SearchUsers(int offset, int limit, QueryBase query, params OrderBy[] orderBys) { return new SearchedItems<User>(new User[0] { }, 0, offset, 0); }
        public User[] AllUsers(params OrderBy[] orderBys) { return new User[0] { }; }
        public User FindUser(int no) { return null; }
        public User[] FindUsersFromProvider(int provider, params OrderBy[] orderBys) { return new User[0] { }; }
        public User[] FindUsersFromAETitle(int provider, ApplicationEntity aeTitle) { return new User[0] { }; }
        public int AddUser(User user) { return 0; }
        public bool UpdateUser(User user) { return false; }
        public bool DeleteUser(int no) { return false; }

        #endregion
    }
}
