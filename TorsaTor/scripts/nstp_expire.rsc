# tp-expire - the reaper, run every 30 s by the tp-expire scheduler
# (MikrotikClient.InstallExpiryAutomation replaces the three placeholders below).
# A voucher is due when its "-ex:" stamp (written by tp-login) has passed or its data limit is
# used up. It is pushed to the backend with the router's agent token; when that push fails,
# or there is no token, the record is left as expire/<code> in the form ExpiryDrainer reads:
#   code|plan|price|operator|used|expiry
# Then its live session and the hotspot user are removed: the program looks an expired code
# up in the cloud history, not on the router.
:local url "__SUPA_URL__"
:local key "__SUPA_KEY__"
:local agent "__AGENT_TOKEN__"

# Idle gate: a run that is still pushing when the next one fires makes the next one skip.
:global tpExpireBusy
:if ($tpExpireBusy != true) do={
  :set tpExpireBusy true
  :do {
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
    # Value of token $2 in $1: the text after it up to the next "-" (or the end), "" if absent.
    :local tokOf do={
      :local i [:find $1 $2]
      :if ([:typeof $i] != "num") do={ :return "" }
      :local v [:pick $1 ($i + [:len $2]) [:len $1]]
      :local e [:find $v "-"]
      :if ([:typeof $e] = "num") do={ :return [:pick $v 0 $e] }
      :return $v
    }

    # Now as "yyyy-MM-dd HH:mm:ss"; RouterOS before 7.10 gives the date as "jan/02/2025".
    :local d [/system clock get date]
    :if ([:pick $d 4] != "-") do={ :set d ([:pick $d 7 11] . "-" . [:pick [:tostr (101 + ([:find "janfebmaraprmayjunjulaugsepoctnovdec" [:pick $d 0 3]] / 3))] 1 3] . "-" . [:pick $d 4 6]) }
    :local nowS ($d . " " . [/system clock get time])
    :local now [$toEpoch $nowS]

    # The record's expiry is ISO 8601 with the router's offset ("+06:30"); gmt-offset reads as
    # unsigned seconds, so a negative offset wraps.
    :local off [:tonum [/system clock get gmt-offset]]
    :if ([:typeof $off] != "num") do={ :set off 0 }
    :if ($off > 0x7fffffff) do={ :set off ($off - 0x100000000) }
    :local tz "+"
    :if ($off < 0) do={ :set tz "-"; :set off (0 - $off) }
    :set tz ($tz . [:pick [:tostr (100 + ($off / 3600))] 1 3] . ":" . [:pick [:tostr (100 + (($off % 3600) / 60))] 1 3])

    # Clock guard: before 2024 the clock has not been set since a power loss; reaping by it
    # could expire vouchers wrongly, so wait for tp-clock / NTP.
    :if ($now > 1704067200) do={
      # Only vouchers tp-login has stamped can be due, which keeps a run over thousands of
      # unused codes cheap.
      :foreach id in=[/ip hotspot user find where comment~"-da:"] do={
        # One voucher that fails (odd comment, file error) is skipped and tried again next run;
        # it is removed only after its record is pushed or written.
        :do {
          :local cm [/ip hotspot user get $id comment]
          :local code [/ip hotspot user get $id name]
          :local prof [/ip hotspot user get $id profile]
          # Used bytes = the user's counters plus its live sessions (as CheckTicketForm counts).
          :local used ([/ip hotspot user get $id bytes-in] + [/ip hotspot user get $id bytes-out])
          :foreach a in=[/ip hotspot active find where user=$code] do={
            :set used ($used + [/ip hotspot active get $a bytes-in] + [/ip hotspot active get $a bytes-out])
          }
          :local exp ""
          :local i [:find $cm "-ex:"]
          :if ([:typeof $i] = "num") do={
            :local exs [:pick $cm ($i + 4) ($i + 23)]
            :if ([:pick $exs 4] = "-") do={
              :if ([$toEpoch $exs] <= $now) do={ :set exp $exs }
            }
          }
          :local lim [/ip hotspot user get $id limit-bytes-total]
          :if ([:typeof $lim] = "num") do={
            :if ($exp = "" && $lim > 0 && $used >= $lim) do={ :set exp $nowS }
          }
          :if ($exp != "") do={
            # Plan and price from the profile name "profile_<Name>-se:-co:<Price>-..." (Mkt.ProfileName);
            # the price is the integer part, "0.0" for a free plan. Operator is the comment's
            # "-em:" value.
            :local plan $prof
            :if ([:pick $prof 0 8] = "profile_" && [:typeof [:find $prof "-se:"]] = "num") do={ :set plan [:pick $prof 8 [:find $prof "-se:"]] }
            :local co [$tokOf $prof "-co:"]
            :if ([:typeof [:find $co "."]] = "num") do={ :set co [:pick $co 0 [:find $co "."]] }
            :local price [:tonum $co]
            :if ([:typeof $price] != "num") do={ :set price 0 }
            :local op [$tokOf $cm "-em:"]
            :local iso ([:pick $exp 0 10] . "T" . [:pick $exp 11 19] . $tz)

            # Push first; only a reply with "ok":true counts (as CloudDb.RecordExpire reads it).
            # The backend answers through one redirect, so fetch follows it.
            :local sent false
            :if ([:len $agent] > 0) do={
              :do {
                :local body ("{\"op\":\"recordExpire\",\"agentToken\":\"" . $agent . "\",\"apiKey\":\"" . $key . "\",\"code\":\"" . $code . "\",\"plan\":\"" . $plan . "\",\"price\":" . $price . ",\"used\":" . $used . ",\"exp\":\"" . $iso . "\",\"operator\":\"" . $op . "\"}")
                :local r [/tool fetch url=$url http-method=post http-header-field="Content-Type: application/json" http-data=$body http-max-redirect-count=1 output=user as-value]
                :if ([:typeof [:find ($r->"data") "\"ok\":true"]] = "num") do={ :set sent true }
              } on-error={}
            }
            # Not pushed: leave the record for ExpiryDrainer (one file per code, rewritten if a
            # failed removal brings the code back next run).
            :if (!$sent) do={
              :if ([:len [/file find where name="expire"]] = 0) do={ /file add name="expire" type=directory }
              /file remove [find where name=("expire/" . $code)]
              /file add name=("expire/" . $code) contents=($code . "|" . $plan . "|" . $price . "|" . $op . "|" . $used . "|" . $iso)
            }
            /ip hotspot active remove [find where user=$code]
            /ip hotspot user remove $id
          }
        } on-error={}
      }
    }
  } on-error={ :log warning "tp-expire: run stopped by an error" }
  :set tpExpireBusy false
}
