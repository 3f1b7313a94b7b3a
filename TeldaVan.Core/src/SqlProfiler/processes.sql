-- User sessions on the server with their current request, if any, and the SQL they run or ran last.
SELECT
	s.session_id,
	t.task_state,
	r.command,
	r.blocking_session_id,
	DB_NAME(COALESCE(r.database_id, s.database_id)) AS database_name,
	s.login_name,
	s.program_name,
	s.host_name,
	r.wait_time,
	r.wait_type,
	st.text AS sql_text
FROM sys.dm_exec_sessions s
LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id
LEFT JOIN sys.dm_os_tasks t ON t.session_id = r.session_id AND t.request_id = r.request_id AND t.exec_context_id = 0
LEFT JOIN sys.dm_exec_connections c ON c.session_id = s.session_id AND c.parent_connection_id IS NULL
OUTER APPLY sys.dm_exec_sql_text(COALESCE(r.sql_handle, c.most_recent_sql_handle)) st
WHERE s.is_user_process = 1
ORDER BY s.session_id
