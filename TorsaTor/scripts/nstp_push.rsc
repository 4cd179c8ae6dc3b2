# tp-push - no longer installed on its own. MikrotikClient.InstallExpiryAutomation now pushes
# expired records from tp-expire (nstp_expire.rsc) and deletes any tp-push script/scheduler an
# older install left behind; OneClickRunner.InstallScripts still reads this file and passes it
# along unused, so it stays as an empty script.
