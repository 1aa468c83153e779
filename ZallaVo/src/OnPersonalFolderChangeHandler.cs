using System;
using Exchange = Microsoft.Exchange.WebServices.Data;

namespace ZallaVo {
	/// <summary>
	/// Delegate for subscribed mailbox folders
	/// </summary>
	internal delegate void OnPersonalFolderChangeHandler(string folderId, Exchange.ChangeType eChange);
} // namespace ZallaVo
