"""Stand-in for the ATLAS pilot backend (app/radio_premium_companion.py), for runs and tests off Windows.

Started as `python.exe -I -B app/radio_premium_companion.py --mode solo --radio-root <state> --assets <dir>
--parent <pid> [--telemetry-port N]`: serves http://127.0.0.1:<free port>/?key=<token> on loopback, writes
<state>/companion-connection.json (pid, parent, url, telemetry_port) and ends when the --parent process ends.
Requests carry the key as ?key= (the browser) or as the cookie atlas_radio_companion_<port> (the Companion, which
also sends the headers Origin: http://127.0.0.1:<port> and X-ATLAS-Pilot: 1 on /api/ calls).

Inputs (what a test or a try feeds; nothing in the product sends them):
- Telemetry: UDP datagrams to 127.0.0.1:<telemetry_port>, each one JSON object for the own aircraft, as the DCS export
  sends it: latitude, longitude (required), altitude_m, heading_deg, ground_speed_mps, session, id, unit, callsign,
  model, terrain, on_ground (optional; else on the ground within 3 NM of an airport below 10 m above it),
  wind_from_deg (optional; picks the runway), mission (optional: name, description, coalition, coalition_verified,
  sections). /api/companion/state, the captain's log and the taxi route are computed from the latest frames.
- Membership: POST /api/test/membership with the key (body {"granted": false} takes it back). Until then every
  Companion call (/api/companion/..., /api/dcs-..., /api/pilot/...) answers 403.
- Offline map pack import: an .atlasmap file here is a JSON manifest {id, name, bounds [w,s,e,n], minzoom, maxzoom,
  imagery}.
Data: atlas-data.json beside this file (one theatre: airports, runways, taxiways, fixes, airways, SIDs/STARs, map
packs). Charts and map tiles are PNGs drawn from it. Notes, filed plans and map choices live in memory.
"""
import argparse, hashlib, html, http.server, json, math, os, re, secrets, socket, struct, threading, time, urllib.parse, zlib

args = argparse.ArgumentParser()
args.add_argument("--mode", default="solo")
args.add_argument("--radio-root", required=True)
args.add_argument("--assets", default="")
args.add_argument("--parent", type=int, default=0)
args.add_argument("--telemetry-port", type=int, default=0)
args = args.parse_args()
KEY, VR_KEY = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
PILOT_PAGE = b"""<!doctype html><meta charset="utf-8"><title>ATLAS Pilot Logbook</title>
<h1>ATLAS Pilot Logbook</h1><p>Your flights and notes, served by the local pilot backend.</p>"""
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "atlas-data.json")) as f: DATA = json.load(f)
THEATRE, CONTROL = DATA["theatre"], DATA["control"]
AIRPORTS, FIXES = {a["ident"]: a for a in DATA["airports"]}, {x["ident"]: x for x in DATA["fixes"]}
lock = threading.Lock()
store = {"membership": False, "frames": [], "flights": [], "notes": {}, "filed": None, "filings": 0,
         "osm": "", "packs": list(DATA["osm_packs"])}


class Refused(Exception):
    def __init__(self, message, code=400): super().__init__(message); self.code = code


def nm(a, b):
    r = math.pi / 180
    h = math.sin((b[0] - a[0]) * r / 2) ** 2 + math.cos(a[0] * r) * math.cos(b[0] * r) * math.sin((b[1] - a[1]) * r / 2) ** 2
    return 6880.13 * math.asin(math.sqrt(max(0, min(1, h))))


def where(x): return (x["latitude"], x["longitude"])


def nearest(p, limit):
    near = min(AIRPORTS.values(), key=lambda a: nm(p, where(a)))
    return near if nm(p, where(near)) <= limit else None


def point(x, kind): return {"id": x["ident"], "ident": x["ident"], "name": x["name"], "kind": kind, "latitude": x["latitude"], "longitude": x["longitude"], "aliases": x.get("aliases", [])}


def runways(a): return [label for r in a["runways"] for label in r["labels"]]


# The planning catalogue, built once from the data file.
PROCEDURES = {p["id"]: dict(p, transition="", provenance="ATLAS simulation", source="ATLAS stand-in data", chart_runway=p["runway"],
                            legs=[dict(l, position=list(where(FIXES[l["name"]]))) if l["name"] in FIXES else l for l in p["legs"]])
              for p in DATA["procedures"]}
EDGES = {}
for way in DATA["airways"]:
    for a, b in zip(way["fixes"], way["fixes"][1:]):
        for x, y in [(a, b)] + ([] if way.get("oneway") else [(b, a)]):
            EDGES["%s:%s-%s" % (way["name"], x, y)] = {"id": "%s:%s-%s" % (way["name"], x, y), "airway": way["name"], "from": x, "to": y, "status": "AVAILABLE",
                                                      "distance_nm": round(nm(where(FIXES[x]), where(FIXES[y])), 1), "lower_ft": way["lower_ft"], "lower_reference": way["lower_reference"]}
CATALOG = {"aircraft_capacity": DATA["aircraft_capacity"], "maps": {THEATRE: {
    "airports": [dict(point(a, "AIRPORT"), runways=runways(a)) for a in AIRPORTS.values()],
    "waypoints": [point(x, x["kind"]) for x in FIXES.values()], "procedures": list(PROCEDURES.values()),
    "airways": list(EDGES.values()), "dtc_supported": DATA["dtc_supported"]}}}


def fixed(procedure): return [l["name"] for l in procedure["legs"] if "position" in l]


def lower(edge): return ("FL%03d" % (edge["lower_ft"] // 100)) if edge["lower_reference"] == "STD" else "%d ft %s" % (edge["lower_ft"], edge["lower_reference"])


def along(airway, start, end):
    """The directed airway edges from fix start to fix end on one airway, or None."""
    came, queue = {start: None}, [start]
    for x in queue:
        for e in EDGES.values():
            if e["airway"] == airway and e["from"] == x and e["to"] not in came: came[e["to"]] = e; queue.append(e["to"])
    if end not in came: return None
    path = []
    while came[end]: path.insert(0, came[end]); end = came[end]["from"]
    return path


def length(points): return sum(nm(a, b) for a, b in zip(points, points[1:]))


def procedure_of(pid, kind, airport, what):
    if pid == "": return None
    p = PROCEDURES.get(pid)
    if not p or p["kind"] != kind or p["airport"] != airport: raise Refused("The %s is not a %s of %s in the catalogue." % (what, kind, airport))
    return p


def suggest_route(body):
    dep, arr = AIRPORTS.get(body.get("departure")), AIRPORTS.get(body.get("arrival"))
    if body.get("bundle") != THEATRE or not dep or not arr: return {"available": False, "message": "These airports are not in the planning catalogue."}
    if dep is arr: return {"available": False, "message": "Choose a different destination."}
    best = None
    for sid in PROCEDURES.values():
        for star in PROCEDURES.values():
            if sid["kind"] != "SID" or sid["airport"] != dep["ident"] or star["kind"] != "STAR" or star["airport"] != arr["ident"]: continue
            if body.get("departure_runway") not in ("", None, sid["runway"]) or body.get("arrival_runway") not in ("", None, star["runway"]): continue
            for airway in sorted({e["airway"] for e in EDGES.values()}):
                edges = along(airway, fixed(sid)[-1], fixed(star)[0])
                if edges is None: continue
                route = [where(dep)] + [where(FIXES[f]) for f in fixed(sid) + [e["to"] for e in edges] + fixed(star)] + [where(arr)]
                if best is None or length(route) < best[0]: best = (length(route), sid, star, airway if edges else "", edges)
    if best:
        distance, sid, star, airway, edges = best
        fixes = [e["to"] for e in edges][:-1]
        return {"available": True, "routing_kind": "ATLAS_PROCEDURAL", "sid": sid["id"], "star": star["id"], "dep": sid["runway"], "arr": star["runway"],
                "airway": airway, "edge_ids": [e["id"] for e in edges], "waypoints": [point(FIXES[f], FIXES[f]["kind"]) for f in fixes], "distance_nm": round(distance, 1),
                "route": " ".join([dep["ident"], sid["name"].replace(" ", ""), fixed(sid)[-1]] + ([airway] if airway else []) + ([fixed(star)[0]] if airway else []) + [star["name"].replace(" ", ""), arr["ident"]]),
                "note": "%s %s, %s, %s %s: planned, not cleared." % (sid["name"], sid["runway"], airway or "no airway", star["name"], star["runway"])}
    d = body.get("departure_runway") or body.get("sid_runway") or runways(dep)[0]
    a = body.get("arrival_runway") or body.get("star_runway") or runways(arr)[0]
    if d not in runways(dep) or a not in runways(arr): return {"available": False, "message": "Choose runways of these airports."}
    return {"available": True, "routing_kind": "ATLAS_CHARTED", "sid": "", "star": "", "dep": d, "arr": a, "airway": "", "edge_ids": [], "waypoints": [],
            "distance_nm": round(nm(where(dep), where(arr)), 1), "route": "%s DCT %s" % (dep["ident"], arr["ident"]),
            "note": "No SID and STAR connect on a catalogued airway for these runways. Direct from %s runway %s to %s runway %s; departure and approach are assigned by ATC." % (dep["ident"], d, arr["ident"], a)}


def connect_airway(body):
    if body.get("bundle") != THEATRE: raise Refused("Unknown map.")
    sid, star = PROCEDURES.get(body.get("sid")), PROCEDURES.get(body.get("star"))
    if not sid or not star or sid["kind"] != "SID" or star["kind"] != "STAR": raise Refused("Choose a SID and a STAR from the catalogue.")
    edges = along(body.get("airway"), fixed(sid)[-1], fixed(star)[0])
    if edges is None: raise Refused("%s does not lead from %s to %s." % (body.get("airway"), fixed(sid)[-1], fixed(star)[0]), 404)
    if not edges: raise Refused("The SID and STAR meet at %s; no airway is needed." % fixed(star)[0])
    fixes = [fixed(sid)[-1]] + [e["to"] for e in edges]
    return {"waypoints": [point(FIXES[f], FIXES[f]["kind"]) for f in fixes], "edge_ids": [e["id"] for e in edges], "distance_nm": round(sum(e["distance_nm"] for e in edges), 1),
            "note": "%s from %s to %s, lower limit %s. Planned, not cleared." % (body["airway"], fixes[0], fixes[-1], lower(edges[0]))}


def whole(details, key, label, low, high):
    value = details.get(key, "")
    if value != "" and not (re.fullmatch(r"[0-9]+", value) and low <= int(value) <= high): raise Refused("%s must be a whole number from %d to %d." % (label, low, high))
    return int(value) if value else None


def file_plan(plan):
    if plan.get("schema") != 1: raise Refused("Unsupported plan format.")
    if plan.get("theater") != THEATRE: raise Refused("Choose a map from the planning catalogue.")
    origin, destination = AIRPORTS.get(plan.get("origin")), AIRPORTS.get(plan.get("destination"))
    if not origin or not destination: raise Refused("The plan's airports are not in this map's catalogue.")
    if origin is destination: raise Refused("Choose a different destination.")
    sid, star = procedure_of(plan.get("sid", ""), "SID", origin["ident"], "SID"), procedure_of(plan.get("star", ""), "STAR", destination["ident"], "STAR")
    edges = [EDGES.get(e) for e in plan.get("edge_ids") or []]
    if any(e is None or e["airway"] != plan.get("airway") for e in edges) or (plan.get("airway") and not edges): raise Refused("The airway connection does not match the catalogue.")
    if plan.get("routing_kind") == "ATLAS_CHARTED" and (plan.get("departure_runway") not in runways(origin) or plan.get("arrival_runway") not in runways(destination)): raise Refused("The planned runways are not runways of these airports.")
    waypoints, names = plan.get("waypoints") or [], [origin["ident"]] + ([sid["name"].replace(" ", "")] if sid else [])
    if len(waypoints) > 126: raise Refused("A plan holds at most 126 enroute waypoints.")
    route = [(origin["ident"], where(origin))] + [(l["name"], tuple(l["position"])) for l in (sid or {"legs": []})["legs"] if "position" in l]
    for i, w in enumerate(waypoints, 1):
        lat, lon, name = w.get("latitude", w.get("lat")), w.get("longitude", w.get("lon")), w.get("ident") or w.get("name")
        if not all(isinstance(v, (int, float)) and not isinstance(v, bool) for v in (lat, lon)) or abs(lat) > 90 or abs(lon) > 180: raise Refused("Waypoint %d has invalid coordinates." % i)
        if not isinstance(name, str) or not 1 <= len(name.strip()) <= 64: raise Refused("Waypoint %d needs a name of 1-64 characters." % i)
        route.append((name, (lat, lon))); names.append(name)
    route += [(l["name"], tuple(l["position"])) for l in (star or {"legs": []})["legs"] if "position" in l] + [(destination["ident"], where(destination))]
    details = plan.get("dispatch") or {}
    if not isinstance(details, dict) or not all(isinstance(v, str) for v in details.values()): raise Refused("Invalid flight plan details.")
    rules = details.get("rules") or "IFR"
    if rules not in ("IFR", "VFR"): raise Refused("Choose IFR or VFR.")
    whole(details, "count", "Aircraft count", 1, 99)
    speed, altitude = whole(details, "speed_kt", "Groundspeed in knots", 1, 3000), whole(details, "altitude_ft", "Altitude in feet", 0, 120000)
    if details.get("departure_z") and not re.fullmatch(r"(?:[01][0-9]|2[0-3])[0-5][0-9]", details["departure_z"]): raise Refused("Enter mission departure in Zulu, for example 2030.")
    endurance = details.get("endurance", "")
    if endurance and not re.fullmatch(r"[0-9]{1,2}:[0-5][0-9]", endurance): raise Refused("Enter fuel endurance in hours and minutes, for example 2:45.")
    alternates = [details.get("alternate", ""), details.get("alternate_2", "")]
    if any(x and (x not in AIRPORTS or x == destination["ident"]) for x in alternates) or (alternates[1] and alternates[1] in ("", alternates[0])) or (alternates[1] and not alternates[0]):
        raise Refused("Choose distinct alternates on this map, starting with the first alternate.")
    for e in edges:
        if rules == "IFR" and altitude is not None and altitude < e["lower_ft"]: raise Refused("Altitude %d ft is below the %s minimum of %s." % (altitude, e["airway"], lower(e)))
    distance = length([p for _, p in route])
    if speed and endurance:
        needed = math.ceil(60 * distance / speed)
        if int(endurance.split(":")[0]) * 60 + int(endurance.split(":")[1]) < needed: raise Refused("Fuel endurance %s is shorter than the %d:%02d en route at %d kt." % (endurance, needed // 60, needed % 60, speed))
    names = " ".join(names + ([star["name"].replace(" ", "")] if star else []) + [destination["ident"]])
    with lock:
        store["filings"] += 1
        squawk = "%04o" % (0o4000 + store["filings"] % 0o1000)
        message = ("Filed with ATLAS: %s · %.0f NM · squawk %s. Planned, not cleared: request your IFR clearance by radio." % (names, distance, squawk)) if rules == "IFR" else \
            "VFR route noted: %s · %.0f NM. Notify ATC by radio." % (names, distance)
        store["filed"] = {"rules": rules, "origin": origin["ident"], "destination": destination["ident"], "runway": (sid or {}).get("runway", plan.get("departure_runway")), "arrival": (star or {}).get("runway", plan.get("arrival_runway")),
                          "altitude": altitude, "squawk": squawk if rules == "IFR" else "", "message": message, "route": [{"name": n, "latitude": p[0], "longitude": p[1]} for n, p in route]}
    return {"status": "FILED", "message": message}


def plan_dtc(body):
    capacity = DATA["aircraft_capacity"].get(body.get("aircraft"))
    if not capacity: raise Refused("No DTC for this aircraft.")
    if body.get("map") != THEATRE or not DATA["dtc_supported"]: raise Refused("DTC export is not supported on this map.")
    if body.get("from") not in AIRPORTS or body.get("to") not in AIRPORTS: raise Refused("The plan's airports are not in this map's catalogue.")
    points = body.get("waypoints") or []
    if len(points) > capacity: raise Refused("%s holds %d waypoints; this plan has %d." % (body["aircraft"], capacity, len(points)))
    wypt = []
    for i, w in enumerate(points, 1):
        if not all(isinstance(w.get(k), (int, float)) and not isinstance(w.get(k), bool) for k in ("lat", "lon")) or abs(w["lat"]) > 90 or abs(w["lon"]) > 180: raise Refused("Waypoint %d has invalid coordinates." % i)
        wypt.append({"number": i, "name": str(w.get("name", ""))[:12], "lat": w["lat"], "lon": w["lon"]})
    content = json.dumps({"name": "ATLAS planned route %s-%s" % (body["from"], body["to"]), "type": body["aircraft"], "terrain": THEATRE, "status": "PLANNED_NOT_CLEARED", "data": {"WYPT": wypt}}, indent=1)
    return {"status": "PLANNED_NOT_CLEARED", "content": content,
            "note": "%d fixed waypoints from %s to %s for the %s (capacity %d). It is a planned route, not an ATC clearance." % (len(wypt), body["from"], body["to"], body["aircraft"], capacity)}


# Telemetry: each frame updates the own aircraft and its flight record (the captain's log).
def on_ground(frame, field):
    if isinstance(frame.get("on_ground"), bool): return frame["on_ground"]
    return field is not None and nm(where(frame), where(field)) <= 3 and frame.get("altitude_m", 0) - field["elevation_m"] < 10


def receive(frame, now):
    if not all(isinstance(frame.get(k, 0), (int, float)) for k in ("latitude", "longitude", "altitude_m", "heading_deg", "ground_speed_mps")) or "latitude" not in frame or "longitude" not in frame: return
    if abs(frame["latitude"]) > 90 or abs(frame["longitude"]) > 180: return
    frame = dict({"session": "solo", "id": "1", "unit": "", "model": "", "altitude_m": 0, "heading_deg": 0, "ground_speed_mps": 0, "terrain": THEATRE}, **frame)
    frame["t"] = now
    field = nearest(where(frame), 15)
    ground = on_ground(frame, field)
    with lock:
        store["frames"] = [frame]
        flight = next((f for f in store["flights"] if f["key"] == (frame["session"], frame["id"]) and now - f["last"] <= 10), None)
        if flight is None:
            flight = {"key": (frame["session"], frame["id"]), "id": "%s-%s-%d" % (frame["session"], frame["id"], now), "first": now, "last": now, "ground": ground, "airborne": 0,
                      "callsign": frame.get("callsign") or frame["unit"], "aircraft": frame["model"], "origin": field["ident"] if field else "", "destination": "", "mode": args.mode,
                      "events": [{"seconds": 0, "kind": "START", "text": "Cockpit connected at " + (field["name"] if field else "open terrain")}], "operations": []}
            store["flights"].append(flight)
        if not flight["ground"]: flight["airborne"] += min(now - flight["last"], 10)
        if ground != flight["ground"]:
            kind = "LANDING" if ground else "TAKEOFF"
            flight["events"].append({"seconds": round(now - flight["first"]), "kind": kind, "text": ("Landed at " if ground else "Airborne from ") + (field["name"] if field else "open terrain")})
            flight["operations"].append({"kind": kind, "eligible": field is not None, "eligibility_reason": ("At " + field["name"]) if field else "Away from a catalogued airport"})
            if ground: flight["destination"] = field["ident"] if field else ""
        flight["last"], flight["ground"] = now, ground


def listen(sock):
    while True:
        data = sock.recv(65536)
        try: frame = json.loads(data)
        except ValueError: continue
        if isinstance(frame, dict): receive(frame, time.time())


def comm(field, facility):
    row = next((c for c in field["comms"] if facility in c["facilities"]), field["comms"][-1])
    return field["name"] + " " + row["facilities"][0], row["frequency_hz"]


def companion_state():
    now = time.time()
    with lock: frame, filed, flight = (store["frames"] or [None])[0], store["filed"], (store["flights"] or [None])[-1]
    if frame is None or now - frame["t"] > 10: return {"status": "waiting", "session": "", "terrain": THEATRE, "aircraft": []}
    field = nearest(where(frame), 15)
    ground, speed = on_ground(frame, field), frame["ground_speed_mps"]
    phase = ("PARKED" if speed < 1 else "TAXIING" if speed < 25 else "ROLLING") if ground else "AIRBORNE"
    callsign = frame.get("callsign") or frame["unit"] or "ATLAS"
    procedure, guidance, text = {"state": phase, "airport": "", "comms": [], "surface_route": {}, "taxi_readback_accepted": False}, {"cue_ready": False}, ""
    station, frequency, next_facility, next_frequency = CONTROL["name"], CONTROL["frequency_hz"], "", None
    if field:
        wind = frame.get("wind_from_deg")
        planned = filed and (filed["runway"] if filed["origin"] == field["ident"] else filed["arrival"] if filed["destination"] == field["ident"] else "")
        runway = planned or (min(runways(field), key=lambda r: abs((int(r[:2]) * 10 - wind + 180) % 360 - 180)) if isinstance(wind, (int, float)) else runways(field)[0])
        station, frequency = comm(field, "Ground" if ground else "Tower")
        next_facility, next_frequency = comm(field, "Tower") if ground and comm(field, "Tower")[0] != station else (CONTROL["name"], CONTROL["frequency_hz"])
        procedure.update(airport=field["ident"], runway=runway, station=station)
        hold = next((h for h in field.get("holding_points", []) if h["runway"] == runway), None)
        if hold and phase in ("PARKED", "TAXIING") and flight and flight["origin"] == field["ident"] and not flight["operations"]:
            p = where(frame)
            start = min(range(len(hold["path"])), key=lambda i: nm(p, hold["path"][i]))
            procedure["surface_route"] = {"points": [list(p)] + hold["path"][start:], "taxiways": hold["taxiways"], "holding_point": hold["name"]}
            text = "%s, %s, runway %s, taxi to holding point %s via %s, hold short of runway %s." % (callsign, station, runway, hold["name"], ", ".join(hold["taxiways"]), runway)
            guidance = {"cue_ready": True, "suggestion": "Taxi to holding point %s via %s, hold short of runway %s, %s." % (hold["name"], ", ".join(hold["taxiways"]), runway, callsign)}
        elif ground: text = "%s, %s, runway %s in use." % (callsign, station, runway)
        else: text = "%s, %s, runway %s in use, report %s." % (callsign, station, runway, "clear of the zone" if flight and flight["origin"] == field["ident"] else "final")
        for a in sorted(AIRPORTS.values(), key=lambda a: nm(where(frame), where(a))):
            if nm(where(frame), where(a)) <= 60:
                procedure["comms"] += [dict({"airport": a["name"], "facilities": c["facilities"], "frequency_hz": c["frequency_hz"], "modulation": c["modulation"]}, **({"tacan": a["tacan"], "tacan_band": a["tacan_band"]} if i == 0 and "tacan" in a else {})) for i, c in enumerate(a["comms"])]
    else:
        procedure["station"] = station
        if filed: next_facility, next_frequency = comm(AIRPORTS[filed["destination"]], "Tower")
        text = "%s, %s, radar contact%s." % (callsign, station, ", proceed via your planned route" if filed else "")
    procedure["last_instruction"] = {"response_text": text, "frequency_hz": frequency, "next_facility": next_facility, "next_frequency_hz": next_frequency}
    procedure["pilot_guidance"] = guidance
    procedure["details"] = {"assigned_altitude_ft": filed and filed["altitude"], "assigned_squawk": filed["squawk"] if filed else "", "filing_status": "FILED" if filed else "",
                            "filing_message": filed["message"] if filed else "", "ifr_navigation": {"status": "FILED", "route": filed["route"]} if filed and filed["rules"] == "IFR" else {}}
    aircraft = {k: frame[k] for k in ("id", "unit", "model", "latitude", "longitude", "altitude_m", "heading_deg", "ground_speed_mps")}
    aircraft.update(age_s=round(now - frame["t"], 1), stale=now - frame["t"] > 3, procedure=procedure)
    return {"status": "live", "session": frame["session"], "terrain": frame["terrain"], "host_connected": True, "mission": frame.get("mission") or {}, "aircraft": [aircraft]}


def logbook():
    now = time.time()
    with lock: flights, notes = [dict(f) for f in store["flights"]], dict(store["notes"])
    airborne = sum(f["airborne"] for f in flights)
    counters = {"flights": len(flights), "landings": sum(e["kind"] == "LANDING" for f in flights for e in f["events"]), "airborne_minutes": int(airborne // 60)}
    xp = int(airborne / 6) + 100 * counters["landings"]
    return {"signed_in": True, "account": "solo", "progression": {"level": 1 + xp // 1000, "xp": xp}, "captain_stats": {"airborne_seconds": round(airborne)},
            "achievements": [{"title": a["title"], "progress": min(counters[a["counter"]], a["target"]), "target": a["target"], "unlocked": counters[a["counter"]] >= a["target"]} for a in DATA["achievements"]],
            "flights": [{"id": f["id"], "callsign": f["callsign"], "aircraft": f["aircraft"], "origin": f["origin"], "destination": f["destination"], "mode": f["mode"],
                         "ended": now - f["last"] > 10, "elapsed_seconds": round(f["last"] - f["first"]), "events": f["events"], "captain": {"operations": f["operations"]},
                         "notes": notes.get(f["id"], "")} for f in reversed(flights)]}


def save_notes(body):
    with lock:
        if not any(f["id"] == body.get("flight_id") for f in store["flights"]): raise Refused("No such flight.", 404)
        if not isinstance(body.get("notes"), str): raise Refused("Notes must be text.")
        store["notes"][body["flight_id"]] = body["notes"]
    return {"ok": True, "flight_id": body["flight_id"], "notes": body["notes"]}


# Images: PNGs drawn from the data (charts, offline map tiles).
class Canvas:
    def __init__(self, width, height, paper): self.w, self.h, self.px = width, height, bytearray(bytes(paper) * (width * height))

    def dot(self, x, y, r, color):
        for v in range(max(0, int(y - r)), min(self.h, int(y + r) + 1)):
            for u in range(max(0, int(x - r)), min(self.w, int(x + r) + 1)):
                if (u - x) ** 2 + (v - y) ** 2 <= r * r + .5: self.px[3 * (v * self.w + u):3 * (v * self.w + u) + 3] = bytes(color)

    def line(self, a, b, width, color):
        if max(a[0], b[0]) < -width or min(a[0], b[0]) > self.w + width or max(a[1], b[1]) < -width or min(a[1], b[1]) > self.h + width: return
        steps = int(max(abs(b[0] - a[0]), abs(b[1] - a[1]))) + 1
        for i in range(steps + 1):
            x, y = a[0] + (b[0] - a[0]) * i / steps, a[1] + (b[1] - a[1]) * i / steps
            if -width <= x <= self.w + width and -width <= y <= self.h + width: self.dot(x, y, width / 2, color)

    def png(self):
        def chunk(kind, data): return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
        rows = b"".join(b"\0" + bytes(self.px[3 * y * self.w:3 * (y + 1) * self.w]) for y in range(self.h))
        return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", self.w, self.h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b"")


def draw_theatre(canvas, at, scale):
    """Airways, SID/STAR fixed legs, fixes, airports and runways through the projection at (scale: pixels per degree)."""
    for e in EDGES.values(): canvas.line(at(where(FIXES[e["from"]])), at(where(FIXES[e["to"]])), 2, (61, 100, 151))
    for p in PROCEDURES.values():
        legs = [l["position"] for l in p["legs"] if "position" in l]
        for a, b in zip(legs, legs[1:]): canvas.line(at(a), at(b), 2, (0, 113, 136) if p["kind"] == "SID" else (128, 59, 164))
    for x in FIXES.values(): canvas.dot(*at(where(x)), 2.5, (89, 105, 122))
    for a in AIRPORTS.values():
        for r in a["runways"]: canvas.line(at(r["ends"][0]), at(r["ends"][1]), max(3, scale * .0004), (19, 32, 51))
        canvas.dot(*at(where(a)), 5, (19, 32, 51))


def chart_list():
    return [{"id": "%s-%s" % (THEATRE.lower(), a["ident"].lower()), "terrain": THEATRE, "name": "%s (%s) · airport diagram" % (a["name"], a["ident"])} for a in AIRPORTS.values()] + \
        [{"id": THEATRE.lower() + "-enroute", "terrain": THEATRE, "name": "Enroute · airways, SIDs and STARs"}]


def bounds_of(points, margin):
    return [[round(min(p[i] for p in points) - margin, 4) for i in (0, 1)], [round(max(p[i] for p in points) + margin, 4) for i in (0, 1)]]


def surface(a):
    if not a: raise Refused("No surface model for this airport.", 404)
    return {"airport": a["ident"], "bounds": a.get("bounds") or bounds_of([e for r in a["runways"] for e in r["ends"]], .004),
            "lines": [{"label": t["label"], "points": t["points"], "restricted": t.get("restricted", False)} for t in a.get("taxiways", [])],
            "runways": [{"ends": r["ends"], "labels": r["labels"]} for r in a["runways"]]}


def chart(chart_id):
    if chart_id not in [c["id"] for c in chart_list()]: raise Refused("No such chart.", 404)
    a = next((a for a in AIRPORTS.values() if chart_id.endswith("-" + a["ident"].lower())), None)
    south_west, north_east = surface(a)["bounds"] if a else bounds_of([where(x) for x in list(FIXES.values()) + list(AIRPORTS.values())], .08)
    cos = math.cos(math.radians((south_west[0] + north_east[0]) / 2))
    scale = min(460 / ((north_east[1] - south_west[1]) * cos), 460 / (north_east[0] - south_west[0]))
    def at(p): return (256 + (p[1] - (south_west[1] + north_east[1]) / 2) * cos * scale, 256 - (p[0] - (south_west[0] + north_east[0]) / 2) * scale)
    canvas = Canvas(512, 512, (255, 255, 255))
    if a is None: draw_theatre(canvas, at, scale); return canvas.png()
    for t in a.get("taxiways", []):
        for p, q in zip(t["points"], t["points"][1:]): canvas.line(at(p), at(q), 6, (160, 170, 178))
    for r in a["runways"]: canvas.line(at(r["ends"][0]), at(r["ends"][1]), 16, (59, 61, 66))
    for h in a.get("holding_points", []): canvas.dot(*at(h["path"][-1]), 5, (200, 40, 40))
    return canvas.png()


def osm_catalog():
    with lock: packs, selected = list(store["packs"]), store["osm"]
    return {"selected": selected, "packs": [dict(p, revision=hashlib.sha1(json.dumps(p, sort_keys=True).encode()).hexdigest()[:16] + "-1") for p in packs]}


def osm_select(body):
    with lock:
        if body.get("id") != "" and body.get("id") not in [p["id"] for p in store["packs"]]: raise Refused("This offline map pack is not installed.")
        store["osm"] = body["id"]
    return osm_catalog()


def osm_import(body):
    try:
        with open(body.get("path") or "") as f: pack = json.load(f)
    except (OSError, ValueError): raise Refused("This file is not an ATLAS map pack.")
    if not isinstance(pack, dict) or not re.fullmatch(r"[a-z0-9][a-z0-9-]{0,47}", str(pack.get("id"))) or not isinstance(pack.get("name"), str): raise Refused("The map pack needs an id and a name.")
    b, low, high = pack.get("bounds"), pack.get("minzoom"), pack.get("maxzoom")
    if not (isinstance(b, list) and len(b) == 4 and all(isinstance(v, (int, float)) for v in b) and -180 <= b[0] < b[2] <= 180 and -85 <= b[1] < b[3] <= 85): raise Refused("The map pack's bounds are invalid.")
    if not (isinstance(low, int) and isinstance(high, int) and 3 <= low <= high <= 14): raise Refused("The map pack's zoom levels are invalid.")
    pack = {"id": pack["id"], "name": pack["name"], "imagery": "osm-generated", "bounds": b, "minzoom": low, "maxzoom": high, "size_mb": round(os.path.getsize(body["path"]) / 1048576, 1)}
    with lock: store["packs"] = [p for p in store["packs"] if p["id"] != pack["id"]] + [pack]; store["osm"] = pack["id"]
    return osm_catalog()


def tile(rest):
    m = re.fullmatch(r"([a-z0-9-]+)/([a-f0-9-]+)/(\d+)/(\d+)/(\d+)\.png", rest)
    pack = m and next((p for p in osm_catalog()["packs"] if p["id"] == m.group(1) and p["revision"] == m.group(2)), None)
    if not pack: raise Refused("No such tile.", 404)
    z, x, y = (int(v) for v in m.groups()[2:])
    n = 1 << z
    def at(p): return ((p[1] + 180) / 360 * n - x) * 256, ((1 - math.log(math.tan(math.pi / 4 + math.radians(p[0]) / 2)) / math.pi) / 2 * n - y) * 256
    w, s, e, north = pack["bounds"]
    left, top = at((north, w)); right, bottom = at((s, e))
    if not pack["minzoom"] <= z <= pack["maxzoom"] or right < 0 or left > 256 or bottom < 0 or top > 256: raise Refused("No such tile.", 404)
    canvas = Canvas(256, 256, (214, 222, 200) if pack["imagery"] == "dcs-f10-local" else (242, 239, 233))
    for a, b in (((0, 0), (255, 0)), ((0, 0), (0, 255))): canvas.line(a, b, 1, (220, 214, 204))
    draw_theatre(canvas, at, 256 * n / 360)
    return canvas.png()


ROUTES = {
    ("GET", "/api/companion/state"): companion_state, ("GET", "/api/dcs-maps"): lambda: {"charts": {THEATRE: chart_list()}},
    ("GET", "/api/companion/osm"): osm_catalog, ("POST", "/api/companion/osm/select"): osm_select, ("POST", "/api/companion/osm/import"): osm_import,
    ("GET", "/api/companion/vr-link"): lambda: {"url": "http://127.0.0.1:%d/vr?key=%s" % (server.server_port, VR_KEY)},
    ("GET", "/api/pilot/logbook"): logbook, ("POST", "/api/pilot/notes"): save_notes,
    ("GET", "/api/companion/planning-catalog"): lambda: CATALOG, ("POST", "/api/companion/suggest-route"): suggest_route, ("POST", "/api/companion/airway"): connect_airway,
    ("POST", "/api/companion/file-plan"): file_plan, ("POST", "/api/companion/plan-dtc"): plan_dtc,
}
PREFIXES = {"/api/companion/surface/": lambda code: surface(AIRPORTS.get(code) or {}), "/api/dcs-chart/": chart, "/api/companion/osm/tile/": tile}


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, *a): pass

    def authorised(self, query):
        cookie = self.headers.get("Cookie", "")
        name = "atlas_radio_companion_%d=" % self.server.server_port
        return query.get("key", [""])[0] == KEY or any(p.strip() == name + KEY for p in cookie.split(";"))

    def send(self, code, body, kind="application/json"):
        if not isinstance(body, bytes): body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self): self.answer("GET")

    def do_POST(self): self.answer("POST")

    def answer(self, method):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path == "/vr" and query.get("key", [""])[0] == VR_KEY and store["membership"]:
            return self.send(200, ("<!doctype html><meta charset='utf-8'><meta http-equiv='refresh' content='2'><title>ATLAS VR kneeboard</title><pre>%s</pre>" % html.escape(json.dumps(companion_state(), indent=1))).encode(), "text/html; charset=utf-8")
        if not self.authorised(query): return self.send(401, {"error": "Missing or wrong key."})
        if url.path == "/" and method == "GET": return self.send(200, PILOT_PAGE, "text/html; charset=utf-8")
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null") if method == "POST" else None
        except ValueError: return self.send(400, {"error": "The request is not JSON."})
        if url.path == "/api/test/membership" and method == "POST":
            with lock: store["membership"] = (body or {}).get("granted", True) is not False
            return self.send(200, {"membership": store["membership"]})
        if self.headers.get("X-ATLAS-Pilot") != "1" or self.headers.get("Origin") != "http://127.0.0.1:%d" % self.server.server_port: return self.send(400, {"error": "Missing pilot headers."})
        if not store["membership"]: return self.send(403, {"error": "Sign in with a Companion membership or higher to open Companion."})
        if url.path == "/api/companion/flights": return self.send(401, {"error": "Sign in to your ATLAS account to use Flights."})
        try:
            route = ROUTES.get((method, url.path))
            if route: return self.send(200, route(body) if method == "POST" else route())
            prefix = next((p for p in PREFIXES if url.path.startswith(p) and method == "GET"), None)
            if prefix is None: return self.send(404, {"error": "Not found."})
            reply = PREFIXES[prefix](urllib.parse.unquote(url.path[len(prefix):]))
            return self.send(200, reply, "image/png") if isinstance(reply, bytes) else self.send(200, reply)
        except Refused as refused: return self.send(refused.code, {"error": str(refused)})
        except (AttributeError, TypeError): return self.send(400, {"error": "The request is not the JSON object this call takes."})


def watch_parent():
    while True:
        time.sleep(0.5)
        try: os.kill(args.parent, 0)
        except ProcessLookupError: os._exit(0)
        except PermissionError: pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
telemetry = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
telemetry.bind(("127.0.0.1", args.telemetry_port))
threading.Thread(target=listen, args=(telemetry,), daemon=True).start()
os.makedirs(args.radio_root, exist_ok=True)
connection = os.path.join(args.radio_root, "companion-connection.json")
with open(connection + ".tmp", "w") as f:
    json.dump({"pid": os.getpid(), "parent": args.parent, "url": "http://127.0.0.1:%d/?key=%s" % (server.server_port, KEY), "telemetry_port": telemetry.getsockname()[1]}, f)
os.replace(connection + ".tmp", connection)
if args.parent: threading.Thread(target=watch_parent, daemon=True).start()
server.serve_forever()
