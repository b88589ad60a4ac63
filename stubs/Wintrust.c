/*
 * Stand-in for Wintrust.dll (WinVerifyTrust), which GTSigVerify calls before the control service
 * starts or updates a program. There is no trust provider on this machine, so no file is trusted:
 * every call answers TRUST_E_NOSIGNATURE and the signature check stays in force.
 */

#define TRUST_E_NOSIGNATURE 0x800B0100u

unsigned int WinVerifyTrust(void *hWnd, void *pgActionID, void *pWinTrustData)
{
	(void)hWnd;
	(void)pgActionID;
	(void)pWinTrustData;
	return TRUST_E_NOSIGNATURE;
}
