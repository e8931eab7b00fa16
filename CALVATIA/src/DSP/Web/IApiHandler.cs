using System;
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Imports files into the store.
    /// </summary>
    public interface IImporter
    {
        /// <summary>
        /// filePath is a saved temporary file. Instances.Import passes the signed account as sender
        /// and deletes the file only when the result is Success.
        /// </summary>
        ImportResult Import(string filePath, string fileName, string sender, DBMethod method);

        /// <summary>
        /// Used to build the text logged for a failed import.
        /// </summary>
        string GetImportStatusMessage(ImportStatus status);
    }

    /// <summary>
    /// The members the contracts reach through ((IDBHandler)ApiHandler).
    /// </summary>
    public interface IDBHandler
    {
        /// <summary>
        /// These repeat IApiHandler's FindInstancesFromStudy and FindInstancesFromSeries
        /// signatures, so a class implementing both interfaces serves both with the same two
        /// methods.
        /// </summary>
        Account[] AllAccounts(params OrderBy[] orderBys);
        SearchedItems<Account> SearchAccounts(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys);
        Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys);
    }

    public interface IWebServerLogger
    {
        void Start(string id, string className, string memberName);
        void Stop(string id, string className, string memberName, bool interrupted, double elapsed);
        void Warning(string id, string className, string memberName, string message);
        void Error(string id, string className, string memberName, string message, Exception ex);
    }

    /// <summary>
    /// What the web contracts ask of the program that serves them (Environment["ModelHandler"]).
    /// </summary>
    public interface IApiHandler : IImporter
    {
        string Id { get; }
        IWebServerLogger WebServerLogger { get; }

        Account FindAccount(string id);
        Tuple<int, int> GetAccountCount();
        bool AddAccount(Account account, string password);
        bool UpdateAccount(Account account, string password = null);
        bool DeleteAccount(string id);

        ExportStatus FindExportStatus(string id);
        ExportStatus Export(Instance[] instances, ExportRequest request);
        bool CancelExport(string id);
        /// <summary>
        /// Uploads are saved under this folder, then the account id, then Import.
        /// </summary>
        string GetTempFolder();

        StorageStatus FindStorageStatus(string id);
        StorageStatus Storage(Instance[] instances, SendSetting setting);
        bool CancelStorage(string id);

        SearchedItems<Document> SearchDocuments(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Document[] FindDocumentsFromReport(int no, params OrderBy[] orderBys);
        Document FindDocument(Guid id);
        Guid AddDocument(Document document);
        bool UpdateDocument(Document document);

        /// <summary>
        /// account receives the signed account id. A null image is answered with NotFound.
        /// </summary>
        DICOM3.Imaging.Image GetImage(string account, string id, string uid);
        /// <summary>
        /// Returns a file path. Callers check File.Exists, so a null path or a missing file both
        /// give NotFound.
        /// </summary>
        string GetSeriesImage(string account, string uid);

        /// <summary>
        /// Null means no such instance and becomes NotFound.
        /// </summary>
        ElementItem[] GetMetaData(string uid);
        /// <summary>
        /// Instances.Search never calls this with an empty query list.
        /// </summary>
        SearchedItems<Instance> SearchInstances(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Instances.Find returns a null result as is. Edit and Delete turn it into NotFound.
        /// </summary>
        Instance FindInstance(string uid);
        Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys);
        Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys);
        /// <summary>
        /// A null Study is answered with InternalServerError.
        /// </summary>
        Study UpdateInstance(string account, Instance instance);
        void DeleteInstance(string account, string uid);

        SearchedItems<Provider> SearchProviders(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Provider[] AllProviders(params OrderBy[] orderBys);
        /// <summary>
        /// Null means no provider has that number.
        /// </summary>
        Provider FindProvider(int no);
        /// <summary>
        /// Null or empty means the port is free. Any entry blocks creating a provider on that port
        /// or moving one onto it.
        /// </summary>
        Provider[] FindProviderFromPort(int port);
        /// <summary>
        /// Returns the new provider's number. Anything below 1 is treated as failure.
        /// </summary>
        int AddProvider(Provider provider);
        /// <summary>
        /// A false result is answered with BadRequest, as is false from DeleteProvider.
        /// </summary>
        bool UpdateProvider(Provider provider);
        bool DeleteProvider(int no);

        SearchedItems<Report> AllReports(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<Report> SearchReports(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Report FindReport(int no);
        Report[] FindReportsFromStudy(string uid);
        int AddReport(Report report);
        bool UpdateReport(Report report);

        SearchedItems<SendSetting> SearchSendSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        SendSetting[] AllSendSettings(params OrderBy[] orderBys);
        SendSetting FindSendSetting(int no);
        SendSetting[] FindSendSettingsFromAccount(string id, params OrderBy[] orderBys);
        int AddSendSetting(SendSetting setting);
        bool UpdateSendSetting(SendSetting setting);
        bool DeleteSendSetting(int no);

        SearchedItems<Entities.Series> SearchSeries(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Entities.Series FindSeries(string uid);
        Entities.Series[] FindSeriesFromStudy(string uid, params OrderBy[] orderBys);
        Study UpdateSeries(string account, Entities.Series series);
        void DeleteSeries(string account, string uid);

        ServerStatus GetServerStatus();
        string[] GetErrorMessages();

        SearchedItems<Study> AllStudies(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<Study> SearchStudies(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Study FindStudy(string uid);
        Study[] FindStudiesFromPatientID(string id, params OrderBy[] orderBys);
        Study[] FindStudiesFromAccessionNumber(string number, params OrderBy[] orderBys);
        Study UpdateStudy(string account, Study study);
        bool UpdateStudyStatus(Study study);
        void DeleteStudy(string account, string uid);

        SearchedItems<TemplateFolder> SearchTemplateFolders(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        TemplateFolder[] FindTemplateFoldersFromParent(string account, int parent, params OrderBy[] orderBys);
        TemplateFolder FindTemplateFolder(int no);
        int AddTemplateFolder(TemplateFolder folder);
        bool UpdateTemplateFolder(TemplateFolder folder);
        bool DeleteTemplateFolder(int no);

        SearchedItems<TemplateItem> SearchTemplateItems(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        TemplateItem[] FindTemplateItemsFromParent(string account, int parent, params OrderBy[] orderBys);
        TemplateItem FindTemplateItem(int no);
        int AddTemplateItem(TemplateItem item);
        bool UpdateTemplateItem(TemplateItem item);
        bool DeleteTemplateItem(int no);

        SearchedItems<User> SearchUsers(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        User[] AllUsers(params OrderBy[] orderBys);
        User FindUser(int no);
        User[] FindUsersFromProvider(int provider, params OrderBy[] orderBys);
        User[] FindUsersFromAETitle(int provider, ApplicationEntity aeTitle);
        int AddUser(User user);
        bool UpdateUser(User user);
        bool DeleteUser(int no);

        ViewStatus View(string account);
        ViewStatus FindViewStatus(string id);
        ViewStatus UpdateViewStatus(string account, string id);
        void RefreshView(string account, string id, string[] uids);
    }
}
