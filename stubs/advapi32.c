/*
 * Stand-in for the Windows logon calls of advapi32.dll, for running the setup under Mono.
 * It is no sign-in service: LogonUser accepts any local account by its name alone, and the
 * token that it hands back is that account's uid, which Mono's WindowsIdentity takes as a
 * token on Linux. Only the two calls that SecuUtil32 (NetworkSecurity.cs) declares are here.
 * Built as libadvapi32.so by the README's command.
 */
#include <pwd.h>
#include <stdint.h>

/* BOOL LogonUser(lpszUsername, lpszDomain, lpszPassword, dwLogonType, dwLogonProvider, ref TokenHandle) */
int LogonUser(const char *lpszUsername, const char *lpszDomain, const char *lpszPassword,
	int dwLogonType, int dwLogonProvider, intptr_t *TokenHandle)
{
	struct passwd *account = getpwnam(lpszUsername);

	if (account == 0)
	{
		return 0;
	}
	*TokenHandle = (intptr_t)account->pw_uid;
	return 1;
}

/* BOOL DuplicateToken(ExistingTokenHandle, SECURITY_IMPERSONATION_LEVEL, ref DuplicateTokenHandle) */
int DuplicateToken(intptr_t ExistingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, intptr_t *DuplicateTokenHandle)
{
	*DuplicateTokenHandle = ExistingTokenHandle;
	return 1;
}
