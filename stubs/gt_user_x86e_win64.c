/*
 * Stand-in for the native licence client gt_user_x86e_win64.dll (FLEXlm) that GTLicenseManager
 * calls. There is no licence server on this machine, so every checkout is refused with -3
 * ("Cannot connect to a license server"); no key, setting, date or call makes it grant one.
 * Opening and closing the session and checking a licence in succeed.
 */

#define NO_LICENSE_SERVER (-3)

int Greetings(const char *server)
{
	(void)server;
	return 0;
}

int CheckoutLicense_silence(const char *feature, const char *version, const char *server)
{
	(void)feature;
	(void)version;
	(void)server;
	return NO_LICENSE_SERVER;
}

int CheckinLicense(const char *feature, const char *version, const char *server)
{
	(void)feature;
	(void)version;
	(void)server;
	return 0;
}

int Goodbye(int returnAllFeatures)
{
	(void)returnAllFeatures;
	return 0;
}
