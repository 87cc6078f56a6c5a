using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HMSBackup.CommonFunctions
{
	/// <summary>
	/// Подключение к сетевой папке под заданной учетной записью (netapi32).
	/// </summary>
	public class UNCAccess
	{
		/// <summary>
		/// Описание подключения для NetUseAdd уровня 2.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct USE_INFO_2
		{
			public string ui2_local;
			public string ui2_remote;
			public string ui2_password;
			public uint ui2_status;
			public uint ui2_asg_type;
			public uint ui2_refcount;
			public uint ui2_usecount;
			public string ui2_username;
			public string ui2_domainname;
		}

		[DllImport("NetApi32.dll", CharSet = CharSet.Unicode)]
		static extern int NetUseAdd(string UncServerName, int Level, ref USE_INFO_2 Buf, out int ParmError);

		[DllImport("NetApi32.dll", CharSet = CharSet.Unicode)]
		static extern int NetUseDel(string UncServerName, string UseName, int ForceCond);

		/// <summary>
		/// Путь к подключенной сетевой папке.
		/// </summary>
		private readonly string v_UncPath;

		/// <summary>
		/// Подключает сетевую папку. При ошибке бросает Win32Exception с кодом NetUseAdd.
		/// </summary>
		public UNCAccess(string v_UncPath, string v_User, string v_Domain, string v_Password)
		{
			this.v_UncPath = v_UncPath;
			var v_Info = new USE_INFO_2
			{
				ui2_remote = v_UncPath,
				ui2_username = v_User,
				ui2_domainname = v_Domain,
				ui2_password = v_Password
			};
			int v_ParmError;
			int v_Result = NetUseAdd(null, 2, ref v_Info, out v_ParmError);
			if (v_Result != 0) throw new Win32Exception(v_Result);
		}

		/// <summary>
		/// Отключает сетевую папку.
		/// </summary>
		/// <returns>True, если отключение прошло успешно.</returns>
		public bool NetUseDelete()
		{
			// 2 - USE_LOTS_OF_FORCE: отключаем, даже если есть открытые файлы.
			return NetUseDel(null, v_UncPath, 2) == 0;
		}
	}
}
