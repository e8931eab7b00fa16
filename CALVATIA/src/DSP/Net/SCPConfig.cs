using System;
using System.Collections.Generic;

using CALVATIA.DSP.Entities;

using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;

namespace CALVATIA.DSP.Net
{
	/// <summary>
	/// SCP의 설정
	/// </summary>
	public class SCPConfig
	{
		/// <summary>
		/// 초기화 없는 생성자,
		/// 명시적으로 속성을 초기화해서 사용해야 함,
		/// </summary>
		public SCPConfig()
		{

		}

		/// <summary>
		/// C-Store, C-Move시 저장할 경로
		/// </summary>
		public string TempFolder { get; set; }

		/// <summary>
		/// 공급자
		/// </summary>
		public Provider Provider { get; set; }

		/// <summary>
		/// Implementation class UID
		/// </summary>
		public UID ImplementationClassUID { get; set; }

		/// <summary>
		/// Implementation version name
		/// </summary>
		public string ImplementationVersionName { get; set; }

		/// <summary>
		/// DICOM3 SCP 로거
		/// </summary>
		public IDICOMServerLogger Logger { get; set; }


		/// <summary>
		/// SCP 아이디, 임시 기능
		/// </summary>
		public string Id { get; set; }
	}

	/// <summary>
	/// 저장된 파일의 정보를 나타냅니다,
	/// </summary>
	public class FileSavedEventArgs : EventArgs
	{
		/// <summary>
		/// 초기화 없는 생성자,
		/// 숨김,
		/// </summary>
		protected FileSavedEventArgs()
			: this("")
		{
		}

		/// <summary>
		/// 저장된 파일 경로와 매개 변수로 전달받은 파일 경로로 저장된 파일의 정보를 나타내는 인스턴스를 초기화합니다.
		/// </summary>
		/// <param name="filePath">저장된 파일 경로</param>
		public FileSavedEventArgs(string filePath)
		{
			// The path is fixed at construction and cannot be changed afterwards. The hidden
			// constructor passes an empty string.
			this.FilePath = filePath;
			// Defaults to CannotUnderstand, so a handler that never sets Status reports a failure,
			// not a success.
			this.Status = C_STORE_STATUS.CannotUnderstand;
		}

		/// <summary>
		/// 저장된 파일 경로
		/// </summary>
		public string FilePath { get; private set; }

		/// <summary>
		/// C-Store 결과 상태
		/// </summary>
		public C_STORE_STATUS Status { get; set; }
	}

	/// <summary>
	/// DICOM3 SCP에서 A-Associate 요청을 받을 때 발생하는 이벤트의 정보를 나타냅니다,
	/// </summary>
	public class ReceiveAssociateEventArgs : EventArgs
	{
		/// <summary>
		/// 초기화 없는 생성자,
		/// 숨김,
		/// </summary>
		protected ReceiveAssociateEventArgs()
		{
		}

		/// <summary>
		/// 호출된 AETitle과 호출하는 AETitle로 A-Associate 요청을 받을 때 발생하는 이벤트의 정보를 나타내는 인스턴스를 초기화합니다.
		/// </summary>
		/// <param name="calledAETitle">호출된 AETitle</param>
		/// <param name="callingAETitle">호출하는 AETitle</param>
		public ReceiveAssociateEventArgs(string calledAETitle, string callingAETitle)
		{
			// Status is not assigned here, so it keeps the enum's zero value until a handler sets
			// it. Result, Source and Reason likewise stay at their defaults.
			this.CalledAETitle = calledAETitle;
			this.CallingAETitle = callingAETitle;

		}

		/// <summary>
		/// 호출된 AETitle
		/// </summary>
		public string CalledAETitle { get; private set; }

		/// <summary>
		/// 호출하는 AETitle
		/// </summary>
		public string CallingAETitle { get; private set; }

		/// <summary>
		/// A-Associate 상태
		/// </summary>
		public A_ASSOCIATE_STATUS Status { get; set; }

		#region Status가 Rejected일 경우에 필요합니다.

		/// <summary>
		/// A-Associate 거부 결과
		/// </summary>
		public AssociateRejectResult Result { get; set; }

		/// <summary>
		/// A-Associate 거부 근원지
		/// </summary>
		public AssociateRejectSource Source { get; set; }

		/// <summary>
		/// A-Associate 거부 이유
		/// </summary>
		public byte Reason { get; set; }

		#endregion
	}

	/// <summary>
	/// DICOM3 SCP에서 C-Find 요청을 받을 때 발생하는 이벤트의 정보를 나타냅니다,
	/// </summary>
	public class ReceiveQueryEventArgs : EventArgs
	{
		/// <summary>
		/// 초기화 없는 생성자,
		/// 숨김,
		/// </summary>
		protected ReceiveQueryEventArgs()
			: this(null, null, "")
		{
		}

		/// <summary>
		/// 쿼리 수준, 요소 집합, 전송 구문 UID로 C-Find 요청을 받을 때 발생하는 이벤트의 정보를 나타내는 인스턴스를 초기화합니다.
		/// </summary>
		/// <param name="queryLevel">쿼리 수준</param>
		/// <param name="elementSet">요소 집합</param>
		/// <param name="transferSyntaxUID">전송 구문 UID</param>
		public ReceiveQueryEventArgs(CodeString queryLevel, ElementSet elementSet, string transferSyntaxUID)
		{
			// Arguments are stored as given without null checks. The hidden constructor passes
			// null for QueryLevel and ElementSet.
			this.QueryLevel = queryLevel;
			this.ElementSet = elementSet;
			// Starts as CannotUnderstand, so a handler that leaves Status untouched sends a
			// failure response rather than an empty success.
			this.Status = C_FIND_STATUS.CannotUnderstand;
			this.TransferSyntaxUID = transferSyntaxUID;
		}

		/// <summary>
		/// C-Find의 Query Level
		/// </summary>
		public CodeString QueryLevel { get; private set; }

		/// <summary>
		/// C-Find의 검색 매개 변수
		/// </summary>
		public ElementSet ElementSet { get; private set; }

		/// <summary>
		/// SCP가 C-Find 결과를 SCU에게 돌려보내기 전에 확인하기 위한 값
		/// <para>새로운 인스턴스는 CannotUnderstand 값으로 초기화됨,</para>
		/// </summary>
		public C_FIND_STATUS Status { get; set; }

		/// <summary>
		/// C-Find의 전송 구문 UID,
		/// <para>클라이언트가 압축 전송을 원할 경우 사용될 수 있음,</para>
		/// </summary>
		public string TransferSyntaxUID { get; private set; }

		/// <summary>
		/// 응답으로 돌려보낼 값 목록
		/// </summary>
		public IEnumerable<ElementSet> Results { get; set; }
	}

	/// <summary>
	/// DICOM3 SCP에서 C-Move 요청을 받을 때 발생하는 이벤트의 정보를 나타냅니다,
	/// </summary>
	public class ReceiveRetrieveEventArgs : EventArgs
	{
		/// <summary>
		/// 초기화 없는 생성자,
		/// 숨김,
		/// </summary>
		protected ReceiveRetrieveEventArgs()
			: this(null, null, "", null)
		{
		}

		/// <summary>
		/// 쿼리 수준, 요소 집합, 전송 구문 UID, 목적지 AETitle로 C-Move 요청을 받을 때 발생하는 이벤트의 정보를 나타내는 인스턴스를 초기화합니다.
		/// </summary>
		/// <param name="queryLevel">쿼리 수준</param>
		/// <param name="elementSet">요소 집합</param>
		/// <param name="transferSyntaxUID">전송 구문 UID</param>
		/// <param name="moveAETitle">목적지 AETitle</param>
		public ReceiveRetrieveEventArgs(CodeString queryLevel, ElementSet elementSet, string transferSyntaxUID, ApplicationEntity moveAETitle)
		{
			this.QueryLevel = queryLevel;
			this.ElementSet = elementSet;
			// The retrieve result also uses the C_FIND_STATUS type and starts as CannotUnderstand,
			// like the query arguments.
			this.Status = C_FIND_STATUS.CannotUnderstand;
			this.TransferSyntaxUID = transferSyntaxUID;
			this.MoveAETitle = moveAETitle;
		}

		/// <summary>
		/// C-Move의 Query Level
		/// </summary>
		public CodeString QueryLevel { get; private set; }

		/// <summary>
		/// C-Move의 검색 매개 변수
		/// </summary>
		public ElementSet ElementSet { get; private set; }

		/// <summary>
		/// SCP가 C-Move 결과를 SCU에게 돌려보내기 전에 확인하기 위한 값
		/// <para>새로운 인스턴스는 CannotUnderstand 값으로 초기화됨,</para>
		/// </summary>
		public C_FIND_STATUS Status { get; set; }

		/// <summary>
		/// C-Move의 전송 구문 UID,
		/// <para>클라이언트가 압축 전송을 원할 경우 사용될 수 있음,</para>
		/// </summary>
		public string TransferSyntaxUID { get; private set; }

		/// <summary>
		/// 목적지 AETitle
		/// </summary>
		public ApplicationEntity MoveAETitle { get; private set; }

		/// <summary>
		/// Neither constructor sets this, so it stays null until a handler assigns the destination
		/// address.
		/// </summary>
		public System.Net.IPAddress MoveIPAddress { get; set; }

		/// <summary>
		/// Stays 0 until set. The constructor only receives the destination title, not its port.
		/// </summary>
		public ushort MovePort { get; set; }

		/// <summary>
		/// Null until assigned. Code reading this must handle an unset list as well as an empty
		/// one.
		/// </summary>
		public IEnumerable<string> Files { get; set; }
	}
}
