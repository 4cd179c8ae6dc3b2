# tp-login - hotspot on-login hook of the plan profiles (MikrotikClient.InstallExpiryAutomation
# binds it as on-login of every "profile_..." user profile).
# It does not rely on the login variables ($user, $"mac-address"): when a script is run by name
# they are not passed on, and an undeclared variable stops the whole script. Instead every
# active session whose voucher has no first-login stamp yet is stamped, which also catches a
# login that happened while the clock was not set.
# Comment tokens written (parsed by Mkt.TicketFrom / CheckTicketForm):
#   -da:<yyyy-MM-dd HH:mm:ss>  first login, router local time
#   -ex:<yyyy-MM-dd HH:mm:ss>  first login + the plan's "-ut:" validity (none when unlimited)
#   -mc:<MAC>                  device lock, unless the profile name says "-mb:0"

# "yyyy-MM-dd HH:mm:ss" -> seconds since 1970 on the router's local clock (days-from-civil).
:local toEpoch do={
  :local y [:tonum [:pick $1 0 4]]
  :local m ([:tonum ("1" . [:pick $1 5 7])] - 100)
  :local dd ([:tonum ("1" . [:pick $1 8 10])] - 100)
  :local s ((([:tonum ("1" . [:pick $1 11 13])] - 100) * 3600) + (([:tonum ("1" . [:pick $1 14 16])] - 100) * 60) + ([:tonum ("1" . [:pick $1 17 19])] - 100))
  :if ($m <= 2) do={ :set y ($y - 1) }
  :local era ($y / 400)
  :local yoe ($y - ($era * 400))
  :local doe ((($yoe * 365) + ($yoe / 4)) - ($yoe / 100))
  :set doe ($doe + (((153 * (($m + 9) % 12)) + 2) / 5) + $dd - 1)
  :return (((($era * 146097) + $doe - 719468) * 86400) + $s)
}

# Local epoch seconds -> "yyyy-MM-dd HH:mm:ss" (civil-from-days), the format Mkt parses.
:local toStamp do={
  :local e [:tonum $1]
  :local z (($e / 86400) + 719468)
  :local era ($z / 146097)
  :local doe ($z - ($era * 146097))
  :local yoe (((($doe - ($doe / 1460)) + ($doe / 36524)) - ($doe / 146096)) / 365)
  :local doy ($doe - ((($yoe * 365) + ($yoe / 4)) - ($yoe / 100)))
  :local mp (((5 * $doy) + 2) / 153)
  :local d (($doy - (((153 * $mp) + 2) / 5)) + 1)
  :local m ($mp + 3)
  :local y ($yoe + ($era * 400))
  :if ($m > 12) do={ :set m ($m - 12); :set y ($y + 1) }
  :local s ($e % 86400)
  :return ($y . "-" . [:pick [:tostr (100 + $m)] 1 3] . "-" . [:pick [:tostr (100 + $d)] 1 3] . " " . [:pick [:tostr (100 + ($s / 3600))] 1 3] . ":" . [:pick [:tostr (100 + (($s % 3600) / 60))] 1 3] . ":" . [:pick [:tostr (100 + ($s % 60))] 1 3])
}

# Now as "yyyy-MM-dd HH:mm:ss"; RouterOS before 7.10 gives the date as "jan/02/2025".
:local d [/system clock get date]
:if ([:pick $d 4] != "-") do={ :set d ([:pick $d 7 11] . "-" . [:pick [:tostr (101 + ([:find "janfebmaraprmayjunjulaugsepoctnovdec" [:pick $d 0 3]] / 3))] 1 3] . "-" . [:pick $d 4 6]) }
:local nowS ($d . " " . [/system clock get time])
:local now [$toEpoch $nowS]

# Clock guard: before 2024 the clock has not been set since a power loss; a stamp taken now
# would make the voucher expire at once when NTP corrects it, so wait for a later login.
:if ($now > 1704067200) do={
  :foreach a in=[/ip hotspot active find] do={
    # One odd voucher is skipped rather than stopping the hook for the others.
    :do {
      :local code [/ip hotspot active get $a user]
      :local mac [/ip hotspot active get $a mac-address]
      :local id [/ip hotspot user find where name=$code]
      :if ([:len $id] = 1) do={
        :local cm [/ip hotspot user get $id comment]
        :local prof [/ip hotspot user get $id profile]
        :local was $cm
        # Only the program's vouchers, with the marks Mkt.TicketFrom accepts (not TP-ADMIN).
        :if ([:typeof [:find $cm "TicketPro"]] = "num" || [:typeof [:find $cm "Mikroticket"]] = "num" || [:pick $cm 0 5] = "NSTP|") do={
          :if ([:typeof [:find $cm "-da:"]] = "nil") do={
            :set cm ($cm . "-da:" . $nowS)
            # Validity from the profile name, "-ut:Nd HH:MM:SS" as Mkt.RosDuration writes it.
            :local i [:find $prof "-ut:"]
            :if ([:typeof $i] = "num") do={
              :local ut [:pick $prof ($i + 4) [:len $prof]]
              :local di [:find $ut "d"]
              :if ([:typeof $di] = "num") do={
                :local secs (([:tonum [:pick $ut 0 $di]] * 86400) + (([:tonum ("1" . [:pick $ut ($di + 2) ($di + 4)])] - 100) * 3600) + (([:tonum ("1" . [:pick $ut ($di + 5) ($di + 7)])] - 100) * 60))
                :if ($secs > 0) do={ :set cm ($cm . "-ex:" . [$toStamp ($now + $secs)]) }
              }
            }
          }
          # MAC lock is on unless the plan says "-mb:0"; after a MAC Reset (tag stripped) the
          # next device to log in is locked again.
          :if ([:typeof [:find $prof "-mb:0"]] = "nil" && [:typeof [:find $cm "-mc:"]] = "nil") do={
            :set cm ($cm . "-mc:" . $mac)
            /ip hotspot user set $id mac-address=$mac
          }
          :if ($cm != $was) do={ /ip hotspot user set $id comment=$cm }
        }
      }
    } on-error={}
  }
}
