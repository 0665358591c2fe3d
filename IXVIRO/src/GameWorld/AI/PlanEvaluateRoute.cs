/*
 * Runs an AI review of a company's transport lines, one line at a time. For each line it gathers
 * the vehicles, scores them and then sells, downgrades, upgrades or adds vehicles. It either
 * issues commands to the session directly or queues priced plans with the hub manager or the
 * company AI. The line field is a cursor shared across Update calls, and setting it to -1 marks
 * the plan complete. The wealth field is filled by GetUpgrade and read by IsBetter, so IsBetter
 * only sees a current budget after GetUpgrade has run for that vehicle. GetData and SetData
 * persist the cursor between saves.
 */
using System;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.AI
{
	public class PlanEvaluateRoute : IAIPlan
    {
		/// <summary>
		/// Index of the next line to evaluate in the lines list; -1 means every line has been
		/// visited.
		/// </summary>
		int line;
        /// <summary>
        /// Budget that a candidate model's price must stay under. It is recomputed at the start of
        /// each GetUpgrade call and is otherwise left over from the previous call.
        /// </summary>
        long wealth;
        public bool Completed { get { return line == -1; } }

        /// <summary>
        /// A new plan starts at the first line.
        /// </summary>
        public PlanEvaluateRoute()
        {
            line = 0;
        }

        public PlanEvaluateRoute(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            SetData(header, stream, scene, company);
        }

        /// <summary>
        /// Evaluates exactly one company line per call and charges the AI one think step per
        /// vehicle on it. Passing force false drops vehicles whose hub has a manager, because the
        /// manager overload handles those.
        /// </summary>
        public void Update(Company company, GameScene scene)
        {
            VehicleBaseUser[] vehicles = GetVehicles(company.Line_manager.Lines[line++], false);
            if (vehicles != null)
                EvaluateLine(company, vehicles, scene);
            company.AI.think_steps -= company.Line_manager.Lines[line - 1].Vehicles;
            if (line >= company.Line_manager.Lines.Count)
                line = -1;
        }

        /// <summary>
        /// Evaluates the line holding one given vehicle, without moving the cursor. force true
        /// keeps vehicles at managed hubs as well.
        /// </summary>
        public void Update(Company company, VehicleBaseUser vehicle, GameScene scene)
        {
            Line _line = company.Line_manager.GetLine(vehicle);
            VehicleBaseUser[] vehicles = _line != null ? GetVehicles(_line, true) : null;
            if (vehicles != null)
                EvaluateLine(company, vehicles, scene);
        }

        /// <summary>
        /// With no lines the plan finishes at once and the manager's think budget is zeroed.
        /// Otherwise it keeps evaluating lines while think steps remain.
        /// </summary>
        public void Update(Company company, HubManager manager, GameScene scene)
        {
            if (manager.Lines.Count == 0) {
                line = -1;
                manager.think_steps = 0;
                return;
            }

            // Each evaluated line costs as many think steps as it has vehicles. For example, a
            // budget of 5 covers lines with 3 and 2 vehicles and then stops.
            while (manager.think_steps > 0 && !Completed) {
                if (line < manager.Lines.Count) {
                    // A line whose vehicle kind the manager may not buy is skipped, and the call
                    // returns immediately. Each such skip uses up one call. If the cursor is left
                    // at the end this way, a later pass through the loop turns it into -1.
                    if (manager.Lines[line].HasRoadVehicles() && !manager.buy_road_vehicles) {
                        line++;
                        return;
                    }

                    if (manager.Lines[line].HasTrains() && !manager.buy_trains) {
                        line++;
                        return;
                    }

                    if (manager.Lines[line].HasPlanes() && !manager.buy_planes) {
                        line++;
                        return;
                    }

                    if (manager.Lines[line].HasShips() && !manager.buy_ships) {
                        line++;
                        return;
                    }

                    VehicleBaseUser[] vehicles = GetVehicles(manager.Lines[line++], manager);
                    if (vehicles != null) {
                        EvaluateLine(company, vehicles, scene, manager);
                    }

                    manager.think_steps -= manager.Lines[line - 1].Vehicles;
                }

                if (line >= manager.Lines.Count) {
                    line = -1;
                }
            }
        }

        /// <summary>
        /// No follow-up plan is produced after this one.
        /// </summary>
        public IAIPlan GetNext(Company company, GameScene scene)
        {
            return null;
        }

        /// <summary>
        /// When the vehicle belongs to no line, a temporary line is built from it. Each company
        /// vehicle of the same kind is then offered through CanAdd, whose result is discarded,
        /// before the vehicles are collected with force false.
        /// </summary>
        VehicleBaseUser[] GetVehicles(Company company, VehicleBaseUser vehicle, GameScene scene)
        {
            Line line = company.Line_manager.GetLine(vehicle);
            if (line == null) {
                line = new Line(vehicle, 0);

                if (vehicle is RoadVehicleUser) {
                    for (int i = 0; i < company.Road_vehicles; i++) {
                        line.CanAdd(company.GetRoadVehicle(i));
                    }
                } else if (vehicle is TrainUser) {
                    for (int i = 0; i < company.Trains; i++) {
                        line.CanAdd(company.GetTrain(i));
                    }
                } else if (vehicle is PlaneUser) {
                    for (int i = 0; i < company.Planes; i++) {
                        line.CanAdd(company.GetPlane(i));
                    }
                } else if (vehicle is ShipUser) {
                    for (int i = 0; i < company.Ships; i++) {
                        line.CanAdd(company.GetShip(i));
                    }
                }
            }
            return GetVehicles(line, false);
        }

        /// <summary>
        /// Keeps only vehicles at the manager's hub whose maker passes the brand filter. The loop
        /// runs backwards so RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        VehicleBaseUser[] GetVehicles(Line line, HubManager manager)
        {
            if (line.Vehicles == 0)
                return null;
            GrowArray<VehicleBaseUser> vehicles = new GrowArray<VehicleBaseUser>(line.GetVehicles());

            for (int i = vehicles.Count - 1; i >= 0; i--) {
                if (vehicles[i].Hub != manager.Hub || !ContainsTheBrand(vehicles[i], manager.brands)) {
                    vehicles.RemoveAt(i);
                }
            }

            // The sort key groups vehicles by model and then by vehicle ID. For example, model 3
            // with ID 7 gives 300007, which sorts after model 2 with ID 99999 (299999).
            VehicleBaseUser[] v = vehicles.ToArrayOrSelf();
            Array.Sort(v, (VehicleBaseUser a, VehicleBaseUser b) => {
                return a.ID + a.Entity_base.ID * 100000 - (b.ID + b.Entity_base.ID * 100000);
            });
            return v;
        }

        /// <summary>
        /// A null brand list means no restriction. Otherwise the maker company's entity ID must
        /// appear in the list.
        /// </summary>
        bool ContainsTheBrand(VehicleBaseUser vehicle, ushort[] brands)
        {
            if (brands == null) {
                return true;
            }

            for (int i = 0; i < brands.Length; i++) {
                if (brands[i] == vehicle.Entity_base.Company.Entity.ID) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the line has no vehicles. Without force, vehicles whose hub has a
        /// manager are removed. The result is sorted the same way as in the manager overload.
        /// </summary>
        VehicleBaseUser[] GetVehicles(Line line, bool force)
        {
			if (line.Vehicles == 0)
                return null;
			GrowArray<VehicleBaseUser> vehicles = new GrowArray<VehicleBaseUser>(line.GetVehicles());

            if (!force) {
                for (int i = vehicles.Count - 1; i >= 0; i--) {
                    if (vehicles[i].Hub.Manager != null) {
                        vehicles.RemoveAt(i);
                    }
                }
            }

            VehicleBaseUser[] v = vehicles.ToArrayOrSelf();
            Array.Sort(v, (VehicleBaseUser a, VehicleBaseUser b) => {
                return a.ID + a.Entity_base.ID * 100000 - (b.ID + b.Entity_base.ID * 100000);
            });

            return v;
        }

        /// <summary>
        /// Only planes have a range requirement: the longest leg of the first vehicle's route.
        /// Every other kind returns 0, and only PlaneEntity candidates are tested against this
        /// value.
        /// </summary>
        int GetRange(VehicleBaseUser[] vehicles)
        {
			PlaneUser plane = vehicles[0] as PlaneUser;
			if (plane != null)
                return (int) plane.Route.Instructions.GetLongestDistance();
            return 0;
        }

        /// <summary>
        /// Core decision for one line: a downgrade pass first, then either an upgrade or expansion,
        /// the sale of a loss-making vehicle, or a check for unmet demand. Some steps issue
        /// commands immediately, while sell-and-replace pairs are deferred to the end of the frame.
        /// </summary>
        void EvaluateLine(Company company, VehicleBaseUser[] vehicles, GameScene scene, HubManager manager = null)
        {
			VehicleEvaluation evaluation = new VehicleEvaluation();

			// Vehicles with Age 0 are left out of the evaluation, so brand-new vehicles do not
			// affect the samples.
			for (int i = 0; i < vehicles.Length; i++) {
                if (vehicles[i].Age > 0) {
                    evaluation.Evaluate(vehicles[i]);
                }
            }

			// A downgrade is also flagged when the worst vehicle's two-month balance is below
			// -10,000,000. The loop and the single-sample branch below test evaluation.Downgrade,
			// though, so when only this balance test fires, neither runs and the method returns.
			bool downgrade = evaluation.Downgrade;
			if (!downgrade) {
                VehicleBaseUser worst = GetWorst(vehicles);
                downgrade = worst != null && worst.Balance.GetSum(2) < -10000000L;
            }

			if (downgrade) {
				int range = GetRange(vehicles);
				// Each pass uses up one sample and takes the next worst vehicle. GetNextDowngrade
				// nulls that vehicle in the array, so it is not picked again.
				while (evaluation.Downgrade && evaluation.samples > 1) {
	                evaluation.samples--;
	                VehicleBaseUser _worst = GetNextDowngrade(vehicles);
	                // && binds tighter than ||. The last test therefore stops only when the
	                // best-of-two balance is positive and last month plus the two-month sum is
	                // above -10,000,000. For example, -2,000,000 + -5,000,000 = -7,000,000 stops
	                // the pass.
	                if (_worst == null || _worst.evaluated_on == _worst.stops || _worst.Balance.GetBestOfTwo() > 0 && _worst.Balance.GetLastMonth() + _worst.Balance.GetSum(2) > -10000000L) {
	                    return;
	                }

	                // If the same maker offers a cheaper model, the vehicle is sold and rebuilt on
	                // its route with that model at the end of the frame. Otherwise it is simply
	                // sold now.
	                VehicleBaseEntity _downgrade = GetDowngrade(company, _worst, range);
	                if (_downgrade != null)
	                {
					    // _worst and _downgrade are declared inside the loop, so each deferred
					    // delegate captures its own vehicle and model.
					    scene.Session.AddEndOfFrameAction(delegate
					    {
						    NewRouteSettings _settings = new NewRouteSettings(_worst);
					    	_settings.SetVehicleEntity(_downgrade);
					    	_settings.upgrade = new UpgradeSettings(_worst, scene);

					    	scene.Session.Commands.Add(new CommandSell(company.ID, _worst.ID, _worst.Type, manager: manager));
					        scene.Session.Commands.Add(new CommandNewRoute(company.ID, _settings, manager: manager));
	                    });
					}
					else
					{
						scene.Session.Commands.Add(new CommandSell(company.ID, _worst.ID, _worst.Type, manager: manager));
					}

	                // Removing the sold vehicle's contribution lets evaluation.Downgrade reflect
	                // only the vehicles that remain.
	                var _evaluation = new VehicleEvaluation(_worst);
	                evaluation.Remove(_evaluation);
	            }

				// For the last sample, an unmanaged tier-1 vehicle with no cheaper model is sold
				// when it is old and losing money. For example, Age 8 with a rolling year of
				// -12,000,000 meets the first test, and Age 12 with -6,000,000 meets the second.
				if (evaluation.Downgrade && evaluation.samples == 1) {
					VehicleBaseUser _worst = GetNextDowngrade(vehicles);
					if (_worst.evaluated_on == _worst.stops) {
						return;
					}

					VehicleBaseEntity _downgrade = GetDowngrade(company, _worst, range);
	                if (_downgrade != null) {
						scene.Session.AddEndOfFrameAction(delegate {
							NewRouteSettings _settings = new NewRouteSettings(_worst);
							_settings.SetVehicleEntity(_downgrade);
							_settings.upgrade = new UpgradeSettings(_worst, scene);

							scene.Session.Commands.Add(new CommandSell(company.ID, _worst.ID, _worst.Type, manager: manager));
							scene.Session.Commands.Add(new CommandNewRoute(company.ID, _settings, manager: manager));
						});
					} else {
						if (_worst.Entity_base.Tier == 1 && _worst.Age >= 6 && _worst.Balance.GetRollingYear() < -10000000L && manager == null) {
							scene.Session.Commands.Add(new CommandSell(company.ID, _worst.ID, _worst.Type, manager: manager));
						} else if (_worst.Entity_base.Tier == 1 && _worst.Age >= 12 && _worst.Balance.GetRollingYear() < -5000000L && manager == null) {
							scene.Session.Commands.Add(new CommandSell(company.ID, _worst.ID, _worst.Type, manager: manager));
						}
					}
				}
				// Returning here means a line that entered the downgrade branch is never also
				// upgraded in the same call.
				return;
			}

            if (evaluation.Upgrade) {
                VehicleBaseUser _best = GetBest(vehicles);
                // Estimated load: best-of-two efficiency times capacity divided by 100, plus that
                // vehicle's share of waiting passengers divided by 24. For example, efficiency 80
                // and capacity 50 give 40, and 480 waiting over 4 vehicles gives 5, for a total of
                // 45.
                decimal passengers = _best.Efficiency.GetBestOfTwo() * _best.Passengers.Capacity / new decimal(100) + (decimal) _best.Route.GetWaiting() / new decimal(24) / vehicles.Length;
                NewRouteSettings _settings = new NewRouteSettings(_best);

				int _range = GetRange(vehicles);
				// evaluated_on is set to stops below, so an upgrade is considered at most once
				// until the vehicle's stop count changes.
				if (_best.evaluated_on != _best.stops) {
					VehicleBaseEntity upgrade;
					VehicleEvaluation _evaluation = new VehicleEvaluation(_best);
					if (_evaluation.Upgrade && (upgrade = GetUpgrade(company, _best, manager, _range)) != null) {
						_settings.SetVehicleEntity(upgrade);
						_best.evaluated_on = _best.stops;
						// The upgraded model is only worth buying when the estimated load exceeds
						// its minimum. The plan goes to the manager, to the company AI, or becomes
						// a direct sell and rebuild, in that order of preference.
						if (passengers > upgrade.Real_min_passengers) {
							if (manager != null) {
								// The price is net of the current vehicle's resale value, and 0 is
								// bumped to 1 to avoid dividing by zero. Priority is twice the
								// annualised balance divided by that price. For example, 1,200,000
								// × 2 / 800,000 = 3.
								long price = upgrade.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
								price -= _best.GetValue();
								if (price == 0)
									price = 1;
								decimal priority = (decimal)(GetBalance(_best) * 2) / price;
								manager.AddNewPlan(new GeneratedPlan(priority, _settings, price, _best));
							} else if (company.AI != null) {
								long price = upgrade.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
								price -= _best.GetValue();
								if (price == 0)
									price = 1;
								decimal priority = (decimal)(GetBalance(_best) * 2) / price;
								company.AI.AddNewPlan(new GeneratedPlan(priority, _settings, price, _best));
							} else {
								scene.Session.AddEndOfFrameAction(delegate {
									_settings.upgrade = new UpgradeSettings(_best, scene);
									scene.Session.Commands.Add(new CommandSell(company.ID, _best.ID, _best.Type));
									scene.Session.Commands.Add(new CommandNewRoute(company.ID, _settings));
								});
							}
							return;
						} else {
							_best.evaluated_on = _best.stops;
							if (evaluation.samples > 1) {
								VehicleBaseUser _next = GetNextDowngrade(vehicles);
								// GetNextDowngrade nulls the vehicle it returns, so a second call
								// skips _best and yields the next candidate.
								if (_next == _best)
									_next = GetNextDowngrade(vehicles);
								passengers += _next.Efficiency.GetBestOfTwo() * _next.Passengers.Capacity / new decimal(90);
								if (passengers > upgrade.Real_min_passengers) {
									scene.Session.Commands.Add(new CommandSell(company.ID, _next.ID, _next.Type, manager: manager));
									if (manager != null) {
										long price = upgrade.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
										price -= _best.GetValue();
										if (price == 0)
											price = 1;
										decimal priority = (decimal)(GetBalance(_best) * 2) / price;
										manager.AddNewPlan(new GeneratedPlan(priority, _settings, price, _best));
									} else if (company.AI != null) {
										long price = upgrade.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
										price -= _best.GetValue();
										if (price == 0)
											price = 1;
										decimal priority = (decimal)(GetBalance(_best) * 2) / price;
										company.AI.AddNewPlan(new GeneratedPlan(priority, _settings, price, _best));
									} else {
										scene.Session.AddEndOfFrameAction(delegate {
											_settings.upgrade = new UpgradeSettings(_best, scene);
											scene.Session.Commands.Add(new CommandSell(company.ID, _best.ID, _best.Type));
											scene.Session.Commands.Add(new CommandNewRoute(company.ID, _settings));
										});
									}
                                    return;
								}
							}
						}
					}
				}
				// Adds another vehicle of the same model when the line has fewer than 3 samples
				// and half the estimated load still beats the model's minimum. If the hub is full,
				// the price of its next level is added to the cost.
				if (_best.Entity_base.CanBuy(company, _best.Hub.Longitude) && evaluation.samples < 3) {
					passengers /= 2;
					if (passengers > _best.Entity_base.Real_min_passengers) {
						if (manager != null) {
							long price = _best.Entity_base.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
							if (_best.Hub.Full()) {
								price += _best.Hub.GetNextLevelPrice(scene.Session);
							}
							manager.AddNewPlan(new GeneratedPlan(new decimal(1), new NewRouteSettings(_best), price, null));
						} else if (company.AI != null) {
							long price = _best.Entity_base.GetPrice(scene, company, scene.Cities[_best.Hub.City].User);
							if (_best.Hub.Full()) {
								price += _best.Hub.GetNextLevelPrice(scene.Session);
							}							
							company.AI.AddNewPlan(new GeneratedPlan(new decimal(1), new NewRouteSettings(_best), price, null));
						} else {
							// Without a manager or an AI, the hub upgrade is issued only if the
							// company can pay for it. Otherwise nothing is bought.
							if (_best.Hub.Full()) {
								if (company.Wealth < _best.Hub.GetNextLevelPrice(scene.Session)) {
									return;
								}
								scene.Session.Commands.Add(new CommandUpgradeHub(company.ID, _best.Hub.City, true));
							}
							scene.Session.Commands.Add(new CommandNewRoute(company.ID, new NewRouteSettings(_best)));
						}
					}
				}
			} else if (vehicles.Length > 1) {
                // Without an upgrade, a line of several vehicles sells its worst one if it is
                // older than 3 and its rolling-year balance is negative. This is checked once per
                // stop count.
                VehicleBaseUser worst = GetWorst(vehicles);
                if (worst != null && worst.evaluated_on != worst.stops) {
                    if (worst.Age > 3 && worst.Balance.GetRollingYear() < 0) {
                        scene.Session.Commands.Add(new CommandSell(company.ID, worst.ID, worst.Type, manager: manager));
                    }
                }
            } else {
                // A line with one vehicle that delivered nothing recently is checked for demand
                // that warrants a new route.
                if (AllVehiclesNotDelivering(vehicles)) {
                    CheckIndirect(company, vehicles, scene, manager);
                }
            }
        }

        /// <summary>
        /// Returns true when no vehicle has a positive best-of-two throughput, including an empty
        /// array.
        /// </summary>
        bool AllVehiclesNotDelivering(VehicleBaseUser[] vehicles)
        {
            for (int i = 0; i < vehicles.Length; i++) {
                if (vehicles[i].Throughput.GetBestOfTwo() > 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Proposes a new route copying the best vehicle when waiting demand is large. For example,
        /// 2400 waiting on a line with one vehicle gives 2400 / 24 / 1 = 100, which passes if the
        /// model's minimum is at most 100.
        /// </summary>
        void CheckIndirect(Company company, VehicleBaseUser[] vehicles, GameScene scene, HubManager manager = null)
        {
			VehicleBaseUser best = GetBest(vehicles);
			if (best == null)
				return;
            decimal passengers = best.Route.GetWaiting() / new decimal(24) / vehicles.Length;
			if (passengers < 100 || best.Entity_base.Real_min_passengers > passengers)
				return;

			NewRouteSettings _settings = new NewRouteSettings(best);

			int range = GetRange(vehicles);
			VehicleBaseEntity upgrade = GetUpgrade(company, best, manager, range);
			// The larger model is used only when the demand is above its minimum load, so the
			// decision rests on the threshold shown.
			if(upgrade != null && passengers > upgrade.Real_min_passengers) {
				_settings.SetVehicleEntity(upgrade);
			}

			// Pricing and hub handling follow the same three routes as in EvaluateLine. The price
			// is taken from the best vehicle's current model.
			if (manager != null) {
				long price = best.Entity_base.GetPrice(scene, company, scene.Cities[best.Hub.City].User);
				if (best.Hub.Full()) {
					price += best.Hub.GetNextLevelPrice(scene.Session);
				}
				manager.AddNewPlan(new GeneratedPlan(new decimal(1), _settings, price, null));
			} else if (company.AI != null) {
				long price = best.Entity_base.GetPrice(scene, company, scene.Cities[best.Hub.City].User);
				if (best.Hub.Full()) {
					price += best.Hub.GetNextLevelPrice(scene.Session);
				}
				company.AI.AddNewPlan(new GeneratedPlan(new decimal(1), _settings, price, null));
			} else {
				if (best.Hub.Full()) {
					if (company.Wealth < best.Hub.GetNextLevelPrice(scene.Session)) {
						return;
					}
					scene.Session.Commands.Add(new CommandUpgradeHub(company.ID, best.Hub.City, true));
				}
				scene.Session.Commands.Add(new CommandNewRoute(company.ID, _settings));
			}
		}

		/// <summary>
		/// Annualises the larger of last and current month throughput and returns 1 instead of 0.
		/// For example, 50 in a month gives 600.
		/// </summary>
		long GetThroughput(VehicleBaseUser vehicle)
        {
            long retValue = Math.Max(vehicle.Throughput.GetLastMonth(), vehicle.Throughput.GetCurrentMonth()) * 12;
            return retValue == 0 ? 1 : retValue;
        }

        /// <summary>
        /// Annualised balance used for priorities. A negative month gives a negative priority.
        /// </summary>
        long GetBalance(VehicleBaseUser vehicle)
        {
            return Math.Max(vehicle.Balance.GetLastMonth(), vehicle.Balance.GetCurrentMonth()) * 12;
		}

		/// <summary>
		/// Only vehicles aged at least 1 count, and the result is null if there are none. A
		/// candidate wins on a higher tier, or on a higher last-month balance at an equal or higher
		/// tier.
		/// </summary>
		VehicleBaseUser GetBest(VehicleBaseUser[] vehicles)
        {
			VehicleBaseUser retValue = null;

			for (int i = 0; i < vehicles.Length; i++) {
				if (vehicles[i].Age >= 1)
                {
                    if (retValue == null || (vehicles[i].Balance.GetLastMonth() > retValue.Balance.GetLastMonth() && vehicles[i].Entity_base.Tier >= retValue.Entity_base.Tier) || vehicles[i].Entity_base.Tier > retValue.Entity_base.Tier) {
						retValue = vehicles[i];
					}
				}
			}
			return retValue;
		}

        /// <summary>
        /// Picks the vehicle with the lowest two-month balance sum. It skips entries that
        /// GetNextDowngrade has nulled and vehicles younger than 1.
        /// </summary>
        VehicleBaseUser GetWorst(VehicleBaseUser[] vehicles)
        {
			VehicleBaseUser retValue = null;

			for (int i = 0; i < vehicles.Length; i++) {
				if (vehicles[i] == null || vehicles[i].Age < 1) {
                    continue;
                }
				if (retValue == null || vehicles[i].Balance.GetSum(2) < retValue.Balance.GetSum(2)) {
                    retValue = vehicles[i];
				}
			}
			return retValue;
		}

        /// <summary>
        /// Uses the same choice as GetWorst but nulls the chosen entry in the caller's array.
        /// Repeated calls therefore walk from the worst vehicle upward, and later code in
        /// EvaluateLine sees the reduced array.
        /// </summary>
        VehicleBaseUser GetNextDowngrade(VehicleBaseUser[] vehicles)
        {
			VehicleBaseUser retValue = null;
			for (int i = 0; i < vehicles.Length; i++) {
                if (vehicles[i] == null || vehicles[i].Age < 1) {
                    continue;
                }
                if (retValue == null || vehicles[i].Balance.GetSum(2) < retValue.Balance.GetSum(2)) {
                    retValue = vehicles[i];
                }
			}
			for (int i = 0; i < vehicles.Length; i++) {
                if (vehicles[i] == retValue) {
                    vehicles[i] = null;
                    break;
                }
			}
			return retValue;
		}

        /// <summary>
        /// Trains are compared by their maximum capacity, and every other kind by its base
        /// capacity.
        /// </summary>
        int GetCapacity(VehicleBaseEntity entity)
        {
            TrainEntity entity2 = entity as TrainEntity;
            if (entity2 != null) {
                return entity2.Max_capacity;
            }
            return entity.Capacity;
        }

        /// <summary>
        /// Scans the maker's models from last to first and returns the first of the same Type_name
        /// that IsWorse accepts, or null.
        /// </summary>
        VehicleBaseEntity GetDowngrade(Company company, VehicleBaseUser vehicle, int range)
		{
			VehicleCompanyEntity _company = vehicle.Entity_base.Company.Entity;
            for (int i = _company.Vehicles.Count - 1; i >= 0; i--) {
				if (_company.Vehicles[i].Type_name == vehicle.Entity_base.Type_name && IsWorse(company, vehicle.Entity_base, _company.Vehicles[i], vehicle.Hub, range)) {
					return _company.Vehicles[i];
				}
			}
			return null;
		}

        /// <summary>
        /// A downgrade must have graphics, must reach the route range if it is a plane, must be
        /// buyable and cheaper, and must have either a higher tier or a lower minimum load. The
        /// wealth field is not checked here.
        /// </summary>
        bool IsWorse(Company company, VehicleBaseEntity original, VehicleBaseEntity next, Hub hub, int range)
        {
			if (next.Graphics.Entity == null) {
				return false;
            }

			if (next is PlaneEntity _next && _next.Range < range) {
				return false;            
			}

			return next.CanBuy(company, hub.Longitude) && original.Price > next.Price && (original.Tier < next.Tier || original.Real_min_passengers > next.Real_min_passengers);
		}
        	
		/// <summary>
		/// Sets the budget first: for a manager, its budget plus its balance two months back plus
		/// the vehicle's value; otherwise, company wealth plus half of last month's income plus the
		/// vehicle's value. Models from the vehicle's own maker are tried first. A manager with a
		/// brand list gets nothing beyond those.
		/// </summary>
		VehicleBaseEntity GetUpgrade(Company company, VehicleBaseUser vehicle, HubManager manager, int range)
        {
            if (manager != null) {
                wealth = manager.Budget + manager.Balance.GetLastLastMonth() + vehicle.GetValue();
            } else {
                wealth = company.Wealth + company.GetIncomeLastMonth() / 2 + vehicle.GetValue();
            }

			VehicleBaseEntity retValue = GetSameCompanyUpgrade(company, vehicle, range);
            if (retValue != null) {
                return retValue;
            }

            if (manager != null && manager.brands != null) {
                return null;
            }

			VehicleBaseEntity best = null;
            decimal priority = 0;

			// Among the other candidates, the one with the highest capacity per unit of price
			// wins. For example, capacity 120 at 60,000 (0.002) beats 80 at 50,000 (0.0016).
			if (company.Info is CompanyEntity _company && _company.Vehicles.Length > 0) {
				for (int i = 0; i < _company.Vehicles.Length; i++) {
					VehicleBaseEntity better = GetBetter(company, _company.Vehicles[i].Entity, vehicle.Entity_base, vehicle.Hub, range);
					if (better != null) {
						// Here a price below 1 is clamped to 1. The catalogue loops below divide
						// by Price directly.
						decimal ratio = (decimal)GetCapacity(better) / (better.Price < 1 ? 1 : better.Price);
						if(best == null || ratio > priority) {
							priority = ratio;
							best = better;
						}
					}
				}
			} else {
				if (vehicle is RoadVehicleUser) {
					for (int i = 0; i < MainData.Road_vehicles.Length; i++) {
						if (IsBetter(company, vehicle.Entity_base, MainData.Road_vehicles[i], vehicle.Hub, range)) {
							decimal ratio = (decimal)GetCapacity(MainData.Road_vehicles[i]) / MainData.Road_vehicles[i].Price;
							if(best == null || ratio > priority) {
								priority = ratio;
								best = MainData.Road_vehicles[i];
							}
						}
					}
				}
				if (vehicle is TrainUser) {
					for (int i = 0; i < MainData.Trains.Length; i++) {
						if (IsBetter(company, vehicle.Entity_base, MainData.Trains[i], vehicle.Hub, range)) {
							decimal ratio = (decimal)GetCapacity(MainData.Trains[i]) / MainData.Trains[i].Price;
							if(best == null || ratio > priority) {
								priority = ratio;
								best = MainData.Trains[i];
							}
						}
					}
				}
				if (vehicle is PlaneUser) {
					for (int i = 0; i < MainData.Planes.Length; i++) {
						if (IsBetter(company, vehicle.Entity_base, MainData.Planes[i], vehicle.Hub, range)) {
							decimal ratio = (decimal)GetCapacity(MainData.Planes[i]) / MainData.Planes[i].Price;
							if(best == null || ratio > priority) {
								priority = ratio;
								best = MainData.Planes[i];
							}
						}
					}
				}
				if (vehicle is ShipUser) {
					for (int i = 0; i < MainData.Ships.Length; i++) {
						if (IsBetter(company, vehicle.Entity_base, MainData.Ships[i], vehicle.Hub, range)) {
							decimal ratio = (decimal)GetCapacity(MainData.Ships[i]) / MainData.Ships[i].Price;
							if(best == null || ratio > priority) {
								priority = ratio;
								best = MainData.Ships[i];
							}
						}
					}
				}
			}
            return best;
        }

		VehicleBaseEntity GetSameCompanyUpgrade(Company company, VehicleBaseUser vehicle, int range)
		{
            return GetBetter(company, vehicle.Entity_base.Company.Entity, vehicle.Entity_base, vehicle.Hub, range);
		}

		/// <summary>
		/// Returns the first matching model in the maker's list order, not the best one.
		/// </summary>
		VehicleBaseEntity GetBetter(Company company, VehicleCompanyEntity vehicle_company, VehicleBaseEntity entity, Hub hub, int range)
		{
			for (int i = 0; i < vehicle_company.Vehicles.Count; i++) {
				if (vehicle_company.Vehicles[i].Type_name == entity.Type_name && IsBetter(company, entity, vehicle_company.Vehicles[i], hub, range)) {
					return vehicle_company.Vehicles[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Train to train compares maximum capacity: it must be above 1.5 times and below 5 times
		/// the current value. For example, from 100 the range is 151 to 499. A train original with
		/// a non-train candidate falls through to the general rule.
		/// </summary>
		bool IsBetter(Company company, VehicleBaseEntity original, VehicleBaseEntity next, Hub hub, int range)
        {
			if (next.Graphics.Entity == null) {
				return false;
			}

			if (next is PlaneEntity _next && _next.Range < range) {
                return false;
			}

			if (original is TrainEntity _original) {
				if (next is TrainEntity _next2) {
					return _next2.Max_capacity > _original.Max_capacity * 3/2 && _next2.Max_capacity < _original.Max_capacity * 5 && next.CanBuy(company, hub.Longitude) && wealth > next.Price;
				}
			}
			// Integer arithmetic: an original capacity of 10 gives a floor of 15, and because it
			// is under 20 there is no upper cap. The candidate must also be buyable at the hub's
			// longitude and cheaper than the budget.
			if (next.Capacity > original.Capacity * 3 / 2) {
				if (next.Capacity < original.Capacity * 5 || original.Capacity < 20) {
					if (next.CanBuy(company, hub.Longitude)) {
						return wealth > next.Price;
					}
				}
			}
			return false;
		}

        /// <summary>
        /// Writes a constant byte and then the cursor. Only the cursor is read back by SetData.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)3;
            stream += line;
        }

        /// <summary>
        /// Saves from version 0.2.5 onward store the cursor. Older saves hold a byte and a ushort
        /// that are read and discarded, leaving the cursor at its default of 0.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
        {
            if (header.Version_game >= new PriraVio.Utility.Version(0, 2, 5)) {
                line = (int)stream;
            } else {
                byte load = (byte)stream;
                ushort price = (ushort)stream;
            }
        }        
    }
}
